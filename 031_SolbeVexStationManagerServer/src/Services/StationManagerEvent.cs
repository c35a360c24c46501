/*
 * XML shape of the events reply that EventService reads: an Events root with a LastID attribute,
 * holding repeated Event elements that each carry Type, TypeID, Action and Value attributes.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SolbeVex.StationManagerServer.Services
{
    [XmlRoot(ElementName="Events")]
    public class StationManagerEvents
    {
        /// <summary>
        /// EventService sends this back as lastevent on its next request.
        /// </summary>
        [XmlAttribute("LastID")]
        public int LastId { get; set; }

        [XmlElement("Event", IsNullable = false)]
        public List<StationManagerEvent> Events { get; set; }
    }

    [Serializable]
    public class StationManagerEvent
    {
        [XmlAttribute]
        public string Type { get; set; }
 
        [XmlAttribute("TypeID")]
        public int TypeId { get; set; }
 
        [XmlAttribute]
	    public string Action { get; set; }
 
        [XmlAttribute]
        public string Value { get; set; }
    }
}
