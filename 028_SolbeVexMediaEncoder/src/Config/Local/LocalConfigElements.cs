/*
 * Classes that XmlSerializer maps to and from the local encoder configuration: a station holds
 * mounts, each mount one media element with a list of tracks, and capture devices and filters
 * carry name, type and value properties. Validate walks down that tree, from station to mount to
 * media to track, stops at the first failure and stores the result in a private flag that IsValid
 * returns. In the classes that have Validate, IsValid is false until Validate has run. Equals
 * compares the serialized fields, with lists compared through Collection.Equals. Each == operator
 * settles the reference and null cases itself before calling Equals.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using SolbeVex.Common.Collections;
using SolbeVex.MediaEncoder.Config.Local.Audio;

namespace SolbeVex.MediaEncoder.Config.Local
{
    #region ConfigElements

    [Serializable]
    public class FilterLocalConfig
    {
        protected bool isValid;

        /// <summary>
        /// Starts with an empty list, so Properties is never null on a new instance.
        /// </summary>
        public FilterLocalConfig()
        {
            Properties = new List<PropertyLocalConfig>();
        }

        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// Serialized as a Properties element with one Property child per entry.
        /// </summary>
        [XmlArray("Properties")]
        [XmlArrayItem("Property", typeof(PropertyLocalConfig))]
        public List<PropertyLocalConfig> Properties { get; set; }

        public bool IsValid
        {
            get
            {
                return isValid;
            }
        }

        /// <summary>
        /// Two filters are equal when Name matches and the property lists match under
        /// Collection.Equals; an object of any other type is never equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            var p = obj as FilterLocalConfig;
            // The cast to object makes this a plain reference null test rather than a call to the
            // == operator below.
            if ((object)p == null)
            {
                return false;
            }

            return Name == p.Name && Collection.Equals(Properties, p.Properties);
        }

        /// <summary>
        /// ReferenceEquals covers the same instance and also two nulls; after it, one null side
        /// means unequal, and only two non-null operands reach Equals.
        /// </summary>
        public static bool operator ==(FilterLocalConfig x, FilterLocalConfig y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (((object)x == null) || ((object)y == null))
            {
                return false;
            }

            return x.Equals(y);
        }

        public static bool operator !=(FilterLocalConfig x, FilterLocalConfig y)
        {
            return !(x == y);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// isValid is protected so that a subclass's Validate can store its result for IsValid to
    /// return.
    /// </summary>
    [Serializable]
    public abstract class CaptureDeviceLocalConfig
    {
        protected bool isValid;

        public abstract bool Validate();

        /// <summary>
        /// Both lists start empty, so Properties and Filters are never null on a new instance.
        /// </summary>
        protected CaptureDeviceLocalConfig()
        {
            Properties = new List<PropertyLocalConfig>();
            Filters = new List<FilterLocalConfig>();
        }

        [XmlAttribute]
        public string Id { get; set; }

        [XmlArray("Properties")]
        [XmlArrayItem("Property", typeof(PropertyLocalConfig))]
        public List<PropertyLocalConfig> Properties { get; set; }

        [XmlArray("Filters")]
        [XmlArrayItem("Filter", typeof(FilterLocalConfig))]
        public List<FilterLocalConfig> Filters { get; set; }

        public bool IsValid
        {
            get
            {
                return isValid;
            }
        }
    }

    [Serializable]
    public class MediaLocalConfig
    {
        private bool isValid;

        public MediaLocalConfig()
        {
            Tracks = new List<TrackLocalConfig>();
        }

        /// <summary>
        /// The element name picks the subclass: AudioTrack entries become AudioTrackLocalConfig and
        /// VideoTrack entries VideoTrackLocalConfig, and the same names are written back on
        /// serialization.
        /// </summary>
        [XmlArray("Tracks")]
        [XmlArrayItem("AudioTrack", typeof(SolbeVex.MediaEncoder.Config.Local.Audio.AudioTrackLocalConfig))]
        [XmlArrayItem("VideoTrack", typeof(SolbeVex.MediaEncoder.Config.Local.Video.VideoTrackLocalConfig))]
        public List<TrackLocalConfig> Tracks { get; set; }

        public bool IsValid
        {
            get
            {
                return isValid;
            }
        }

        /// <summary>
        /// Resets the flag first, so a throw from a track leaves IsValid false. It then checks the
        /// tracks in list order and returns false at the first one whose Validate fails; an empty
        /// list validates as true.
        /// </summary>
        public bool Validate()
        {
            isValid = false;
            if (Tracks.Count < 0)
            {
                isValid = false;
                return isValid;
            }
            foreach (var t in Tracks)
            {
                if (!t.Validate())
                {
                    isValid = false;
                    return isValid;
                }
            }

            isValid = true;
            return isValid;
        }

        /// <summary>
        /// Only Tracks is compared, since the class has no other serialized field.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            var p = obj as MediaLocalConfig;
            if ((object)p == null)
            {
                return false;
            }

            return Collection.Equals(Tracks, p.Tracks);
        }

        public static bool operator ==(MediaLocalConfig x, MediaLocalConfig y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (((object)x == null) || ((object)y == null))
            {
                return false;
            }

            return x.Equals(y);
        }

        public static bool operator !=(MediaLocalConfig x, MediaLocalConfig y)
        {
            return !(x == y);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    [Serializable]
    public class MountLocalConfig
    {
        private bool isValid;

        /// <summary>
        /// Media starts as an empty MediaLocalConfig, so Validate can call Media.Validate on a new
        /// mount.
        /// </summary>
        public MountLocalConfig()
        {
            Media = new MediaLocalConfig();
        }

        [XmlAttribute]
        public string Id { get; set; }

        /// <summary>
        /// Serialized as a single Media child element, not as an attribute.
        /// </summary>
        [XmlElement("Media")]
        public MediaLocalConfig Media { get; set; }

        public bool IsValid
        {
            get
            {
                return isValid;
            }
        }

        /// <summary>
        /// A null or empty Id fails before Media is checked: the || short-circuits, so
        /// Media.Validate runs only for a mount that has an Id, and then the media result decides.
        /// </summary>
        public bool Validate()
        {
            if (string.IsNullOrEmpty(Id)
                || !Media.Validate())
            {
                isValid = false;
                return isValid;
            }

            isValid = true;
            return isValid;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            var p = obj as MountLocalConfig;
            if ((object)p == null)
            {
                return false;
            }

            // Media is compared with MediaLocalConfig's == operator, which compares the track
            // lists, so two mounts with equal Ids and equal tracks are equal even when their Media
            // objects are different instances.
            return Id == p.Id && Media == p.Media;
        }

        public static bool operator ==(MountLocalConfig x, MountLocalConfig y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (((object)x == null) || ((object)y == null))
            {
                return false;
            }

            return x.Equals(y);
        }

        public static bool operator !=(MountLocalConfig x, MountLocalConfig y)
        {
            return !(x == y);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    [Serializable]
    public class PropertyLocalConfig
    {
        private bool isValid;

        /// <summary>
        /// Name of the property.
        /// </summary>
        [XmlAttribute("name")]
        public string Name { get; set; }

        /// <summary>
        /// Type of "Value" in .NET. Type naming convention is as explained in
        /// https://msdn.microsoft.com/en-us/library/system.type_methods(v=vs.110).aspx
        /// TypeName
        /// The type name, including the namespace but not the assembly.
        /// </summary>
        [XmlAttribute("type")]
        public string Type { get; set; }

        /// <summary>
        /// Value associated with the property.
        /// This value must be convertible to the specific property as defined by the "Type".
        /// </summary>
        [XmlText]
        public string Value { get; set; }

        public bool IsValid
        {
            get
            {
                return isValid;
            }
        }

        /// <summary>
        /// Always succeeds; Name, Type and Value are not checked here.
        /// </summary>
        public bool Validate()
        {
            isValid = true;
            return isValid;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            var p = obj as PropertyLocalConfig;
            if ((object)p == null)
            {
                return false;
            }

            // All three strings must match exactly, case included.
            return Name == p.Name && Type == p.Type && Value == p.Value;
        }

        public static bool operator ==(PropertyLocalConfig x, PropertyLocalConfig y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (((object)x == null) || ((object)y == null))
            {
                return false;
            }

            return x.Equals(y);
        }

        public static bool operator !=(PropertyLocalConfig x, PropertyLocalConfig y)
        {
            return !(x == y);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    [Serializable]
    public class StationLocalConfig
    {
        /// <summary>
        /// A true value indicates the configuration file for stream configuration has been succesfully validated.
        /// </summary>
        private bool isValid;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public StationLocalConfig()
        {
            // Mounts starts empty, so Validate on a new station returns true.
            Mounts = new List<MountLocalConfig>();
        }

        [XmlAttribute]
        public string Id { get; set; }

        [XmlAttribute]
        public string AudioDeviceId { get; set; }

        /// <summary>
        /// Serialized as a VolumeNormalization child element; the constructor does not set it, so
        /// it is null on a new instance.
        /// </summary>
        [XmlElement]
        public VolumeNormalizationLocalConfig VolumeNormalization { get; set; }

        [XmlArray("Mounts")]
        [XmlArrayItem("Mount", typeof(MountLocalConfig))]
        public List<MountLocalConfig> Mounts { get; set; }

        /// <summary>
        /// Returns true if the result of Validate is true.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return isValid;
            }
        }

        /// <summary>
        /// Checks the mounts in list order. A missing Id, an Id that matches a later mount's Id
        /// ignoring case, or a failed Mount.Validate ends the scan with false. Each mount it
        /// reaches is left with an upper-cased Id, so Validate changes the data and also what
        /// Equals compares later. Mounts after a failure keep their Id as read.
        /// </summary>
        public bool Validate()
        {
            for (int i = 0; i < Mounts.Count; i++)
            {
                var mount = Mounts[i];

                if (string.IsNullOrEmpty(mount.Id))
                {
                    isValid = false;
                    return isValid;
                }

                // The Id is upper-cased in place before the duplicate scan. Later mounts are
                // compared in upper-cased form, so a case-only duplicate is found.
                mount.Id = mount.Id.ToUpper();

                // Example: with Ids "a", "B", "A", at i = 0 "a" becomes "A", and j = 2 gives "A"
                // == "A", so Validate returns false before mount "B" is reached. A null Id at j is
                // skipped here and is rejected when the outer loop reaches it.
                for (int j = i + 1; j < Mounts.Count; j++)
                {
                    if (Mounts[j].Id != null && mount.Id == Mounts[j].Id.ToUpper())
                    {
                        isValid = false;
                        return isValid;
                    }
                }

                if (!mount.Validate())
                {
                    isValid = false;
                    return isValid;
                }
            }

            isValid = true;
            return isValid;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            var p = obj as StationLocalConfig;
            if ((object)p == null)
            {
                return false;
            }

            // VolumeNormalization is compared with its own type's == operator, and the mounts are
            // compared with Collection.Equals.
            return Id == p.Id
                && AudioDeviceId == p.AudioDeviceId
                && VolumeNormalization == p.VolumeNormalization 
                && Collection.Equals(Mounts, p.Mounts);
        }

        public static bool operator ==(StationLocalConfig x, StationLocalConfig y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (((object)x == null) || ((object)y == null))
            {
                return false;
            }

            return x.Equals(y);
        }

        public static bool operator !=(StationLocalConfig x, StationLocalConfig y)
        {
            return !(x == y);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
    #endregion
}
