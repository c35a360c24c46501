/*
 * Holds the ad lookup settings read from two XML attributes, an on/off flag and a service URL,
 * with value equality over both. ServerConfigManager copies these two values onto a station.
 */
namespace SolbeVex.MediaProxy.Config.Provisioning
{
    using System;
    using System.Xml.Schema;
    using System.Xml.Serialization;

    [Serializable()]
    [XmlType(AnonymousType = true)]
    public class AdLookupConfig
    {
        [XmlAttribute()]
        public bool Enabled { get; set; }

        [XmlAttribute()]
        public string ServiceURL { get; set; }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            var rhs = obj as AdLookupConfig;

            if (rhs == null)
            {
                return false;
            }

            return this.Enabled == rhs.Enabled &&
                this.ServiceURL == rhs.ServiceURL;
        }

        /// <summary>
        /// Casting to object makes the null checks skip this overloaded operator and avoid
        /// recursing into it. If both sides are null, ReferenceEquals returns true; if only one
        /// side is null, the result is false.
        /// </summary>
        public static bool operator ==(AdLookupConfig x, AdLookupConfig y)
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

        public static bool operator !=(AdLookupConfig x, AdLookupConfig y)
        {
            return !(x == y);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
