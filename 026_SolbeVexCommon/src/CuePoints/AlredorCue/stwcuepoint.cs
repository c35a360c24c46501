/*
 * XML-serializable model of a cue point message: a root with a mount, a version and one cuepoint,
 * which holds a type, a timestamp, a cache flag and a named list of text attributes. Validate
 * normalizes a deserialized message in place. It fills defaults, trims or rewrites certain
 * attribute values, and makes sure id, title and start-time attributes exist. It then reconciles
 * the start time with the timestamp and marks the object valid. Clone copies the whole tree,
 * including new attribute objects, so a copy can be changed without touching the original.
 */
namespace SolbeVex.Common.CuePoints.AlredorCue
{
    using System.Xml.Serialization;

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.solbevex.com/metadata/stwcue-1.0")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "http://www.solbevex.com/metadata/stwcue-1.0", IsNullable = false)]
    public class stwcue
    {
        /// <summary>
        /// Set only by Validate and copied by Clone; IsValid has no setter, so XmlSerializer
        /// neither writes nor reads it.
        /// </summary>
        private bool valid = false;

        public stwcue()
        {
            this.cuepoint = new cuepoint();
        }

        public string mount
        {
            get;
            set;
        }

        public cuepoint cuepoint
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "integer")]
        public string version
        {
            get;
            set;
        }

        public bool IsValid
        {
            get
            {
                return valid;
            }
        }

        public void Validate()
        {
            // Failing any of these leaves valid false and the object unchanged.
            if (version != "1" || mount == string.Empty || cuepoint == null || cuepoint.attributes == null)
                return;

            if (cuepoint.type == string.Empty)
                cuepoint.type = "custom";

            // A timestamp of 0 is replaced with the current Unix time in milliseconds.
            if (cuepoint.timestamp == 0)
                cuepoint.timestamp = (ulong)UnixDateTime.Now.TotalMilliseconds;

            // Attention: this check assumes that the version is 1
            foreach (attribute attr in cuepoint.attributes)
            {
                // Names longer than 64 characters keep only their first 64.
                if (attr.name.Length > 64)
                    attr.name = attr.name.Substring(0, 64);

                // Null values become empty, so the Replace and IndexOf calls below cannot hit
                // null.
                if (attr.Value == null)
                    attr.Value = string.Empty;

                // For example, "US-ABC-12-34567" becomes "USABC1234567".
                if (attr.name == "track_isrc")
                    attr.Value = attr.Value.Replace("-", string.Empty);

                if (attr.name == "record_publish_password" && !string.IsNullOrEmpty(attr.Value))
                {
                    int separator = attr.Value.IndexOf(':');
                    // A value counts as encoded when it starts with the prefix and has a colon
                    // after index 3 with at least one character after it. A value this block has
                    // already written (prefix, "1", colon, base64) passes, so validating twice
                    // does not encrypt twice.
                    bool encoded = attr.Value.StartsWith("ALREDOR") && separator > 3 && separator < attr.Value.Length - 1;
                    if (!encoded)
                    {
                        var key = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                        using (var transform = Mono.Security.Cryptography.RC4.Create().CreateEncryptor(key, null))
                        {
                            // The first 1024 keystream bytes are consumed on a throwaway buffer,
                            // so the password is encrypted with the keystream from byte 1024
                            // onward.
                            var discard = new byte[1024];
                            transform.TransformBlock(discard, 0, discard.Length, discard, 0);
                            var plainBytes = System.Text.Encoding.UTF8.GetBytes(attr.Value);
                            var bytes = transform.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
                            // RC4 is a stream cipher, so the cipher bytes match the UTF-8 length
                            // of the password before base64 encoding.
                            attr.Value = "ALREDOR1:" + System.Convert.ToBase64String(bytes);
                        }
                    }
                }
            }

            // An existing id is kept; otherwise a new GUID is added, so every valid cue has one.
            if (cuepoint.attributes.Find("cue_id") == null)
                cuepoint.attributes.Add(new attribute("cue_id", System.Guid.NewGuid().ToString()));

            if (cuepoint.attributes.Find("cue_title") == null)
                cuepoint.attributes.Add(new attribute("cue_title", string.Empty));

            // Start time and timestamp are reconciled. If start is missing, it is added from the
            // timestamp. If start is present and the XML gave no timestamp, a numeric start
            // replaces the timestamp; otherwise start is overwritten from the timestamp.
            attribute start = cuepoint.attributes.Find("cue_time_start");

            if (start == null)
                cuepoint.attributes.Add(new attribute("cue_time_start", cuepoint.timestamp.ToString()));
            else
            {
                ulong result;
                if (!cuepoint.timestampSpecified &&
                    ulong.TryParse(start.Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out result))
                    cuepoint.timestamp = result;
                else
                    start.Value = cuepoint.timestamp.ToString();
            }

            // Marking the timestamp as specified makes XmlSerializer write it from now on.
            cuepoint.timestampSpecified = true;
            valid = true;
        }

        public stwcue Clone()
        {
            return new stwcue { cuepoint = cuepoint.Clone(), mount = mount, version = version, valid = valid };
        }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.solbevex.com/metadata/stwcue-1.0")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "http://www.solbevex.com/metadata/stwcue-1.0", IsNullable = false)]
    public class cuepoint
    {
        /// <summary>
        /// Serialized as a wrapper element with one "attribute" child per item.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute("attribute", IsNullable = false)]
        public attributes attributes
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string type
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public ulong timestamp
        {
            get;
            set;
        }

        /// <summary>
        /// XmlSerializer sets this when it reads a timestamp attribute, and writes timestamp only
        /// while this is true.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool timestampSpecified
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool cache
        {
            get;
            set;
        }

        /// <summary>
        /// Follows the same Specified pattern as timestampSpecified, for cache.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool cacheSpecified
        {
            get;
            set;
        }

        public cuepoint()
        {
            // Type starts empty, so Validate sets it to "custom" unless the XML supplies one.
            this.type = string.Empty;
            this.attributes = new attributes();
        }

        public cuepoint Clone()
        {
            return new cuepoint { attributes = attributes.Clone(), type = type, timestamp = timestamp, timestampSpecified = timestampSpecified, cache = cache, cacheSpecified = cacheSpecified };
        }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.solbevex.com/metadata/stwcue-1.0")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "http://www.solbevex.com/metadata/stwcue-1.0", IsNullable = false)]
    public class attribute
    {
        public attribute()
        {
        }

        public attribute(string name, string Value)
        {
            this.name = name;
            this.Value = Value;
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name
        {
            get;
            set;
        }

        /// <summary>
        /// The attribute's value is the element's text; its name is an XML attribute.
        /// </summary>
        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Typed list over CollectionBase; Add does not check names, so duplicates can exist and
    /// lookups see only the first.
    /// </summary>
    public class attributes : System.Collections.CollectionBase
    {
        public attribute this[int index]
        {
            get { return (attribute)List[index]; }
            set { List[index] = value; }
        }

        /// <summary>
        /// Get returns null when the name is missing; set updates the first match or appends a new
        /// attribute.
        /// </summary>
        public string this[string name]
        {
            get
            {
                attribute found = Find(name);
                return found == null ? null : found.Value;
            }
            set
            {
                attribute found = Find(name);
                if (found == null)
                    List.Add(new attribute(name, value));
                else
                    found.Value = value;
            }
        }

        public int Add(attribute value)
        {
            return List.Add(value);
        }

        public int IndexOf(attribute value)
        {
            return List.IndexOf(value);
        }

        public void Insert(int index, attribute value)
        {
            List.Insert(index, value);
        }

        public void Remove(attribute value)
        {
            List.Remove(value);
        }

        public bool Contains(attribute value)
        {
            return List.Contains(value);
        }

        /// <summary>
        /// A linear scan with ordinal string equality; it returns the first match or null.
        /// </summary>
        public attribute Find(string name)
        {
            foreach (attribute item in List)
            {
                if (item.name == name)
                {
                    return item;
                }
            }
            return null;
        }

        public attributes Clone()
        {
            attributes result = new attributes();
            foreach (attribute item in List)
            {
                // Each item is copied into a new attribute, so editing the clone's values leaves
                // the source unchanged.
                result.Add(new attribute(item.name, item.Value));
            }
            return result;
        }
    }
}
