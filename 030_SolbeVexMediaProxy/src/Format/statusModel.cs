/*
 * XML serialization model for a status document. A status root holds a stations list; each station
 * has name and masterMount attributes and mount children, and each mount has name and connected
 * attributes. The two collection classes are typed wrappers over CollectionBase that add lookup by
 * name. Constructors create empty collections, so a new model can be filled and serialized at
 * once.
 */
using System.Collections;
using System.Xml.Serialization;

namespace SolbeVex.MediaProxy.Format
{
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.solbevex.com/xmlschemas/mediaproxy-status-1.0")]
    [XmlRootAttribute(ElementName = "status", Namespace = "http://www.solbevex.com/xmlschemas/mediaproxy-status-1.0", IsNullable = false)]
    public class statusModel {
        /// <summary>
        /// Starts with an empty stations list so Add works on a fresh instance.
        /// </summary>
        public statusModel() {
            this.stations = new stationsModel();
        }

        /// <summary>
        /// Serialized as a stations element holding one station element per entry.
        /// </summary>
        [XmlArray("stations")]
        [XmlArrayItem("station", typeof(stationModel), IsNullable = false)]
        public stationsModel stations {
            get;
            set;
        }
    }

    public class stationsModel : CollectionBase
    {
        public stationModel this[int index]
        {
            get { return (stationModel)List[index]; }
            set { List[index] = value; }
        }

        /// <summary>
        /// Returns the index at which the station was placed.
        /// </summary>
        public int Add(stationModel value)
        {
            return (List.Add(value));
        }

        public int IndexOf(stationModel value)
        {
            return (List.IndexOf(value));
        }

        public void Insert(int index, stationModel value)
        {
            List.Insert(index, value);
        }

        public void Remove(stationModel value)
        {
            List.Remove(value);
        }

        public bool Contains(stationModel value)
        {
            // If value is not of type other station, the list will simply not contain it. 
            return (List.Contains(value));
        }

        /// <summary>
        /// Returns the first station whose name matches exactly, compared case-sensitively, or null
        /// when none does.
        /// </summary>
        public stationModel Find(string name)
        {
            foreach (stationModel req in List)
                if (req.name == name)
                    return req;
            return null;
        }
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    public class stationModel
    {
        /// <summary>
        /// Creates an empty mounts list so mounts can be added right away.
        /// </summary>
        public stationModel() {
            this.mounts = new mountsModel();
        }

        public stationModel(string name, string masterMount)
            : this()
        {
            this.name = name;
            this.masterMount = masterMount;
        }

        /// <summary>
        /// Written as an attribute of the station element.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string masterMount {
            get;
            set;
        }

        /// <summary>
        /// Each mount becomes a mount element directly inside the station element, with no wrapping
        /// list element.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("mount", typeof(mountModel), IsNullable = false)]
        public mountsModel mounts {
            get;
            set;
        }
    }

    public class mountsModel : CollectionBase
    {
        public mountModel this[int index]
        {
            get { return (mountModel)List[index]; }
            set { List[index] = value; }
        }

        public int Add(mountModel value)
        {
            return (List.Add(value));
        }

        public int IndexOf(mountModel value)
        {
            return (List.IndexOf(value));
        }

        public void Insert(int index, mountModel value)
        {
            List.Insert(index, value);
        }

        public void Remove(mountModel value)
        {
            List.Remove(value);
        }

        public bool Contains(mountModel value)
        {
            // If value is not of type Mount, the list will simply not contain it. 
            return (List.Contains(value));
        }

        /// <summary>
        /// Same exact, case-sensitive match as the station lookup; the first match wins.
        /// </summary>
        public mountModel Find(string name)
        {
            foreach (mountModel req in List)
                if (req.name == name)
                    return req;
            return null;
        }
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    public class mountModel
    {
        public mountModel() {
        }

        public mountModel(string name, bool connected)
            : this()
        {
            this.name = name;
            this.connected = connected;
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool connected {
            get;
            set;
        }
    }
}
