using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace SolbeVex.Common.Logging.Sentry
{
    /// <summary>
    /// Turns a SentryConfig into the text of the StationManager's "SentryConfig" setting, which
    /// the add-ins read back in their own AppDomains.
    /// </summary>
    public class SentryConfigSerializer
    {
        private readonly DataContractSerializer serializer = new DataContractSerializer(typeof(SentryConfig));

        public string Serialize(SentryConfig config)
        {
            if (config == null)
                return null;

            using (var text = new StringWriter())
            {
                using (var writer = XmlWriter.Create(text))
                    serializer.WriteObject(writer, config);
                return text.ToString();
            }
        }

        /// <summary>
        /// Null or empty text, as the host gives before any settings exist, gives null.
        /// </summary>
        public SentryConfig Deserialize(string serialized)
        {
            if (string.IsNullOrEmpty(serialized))
                return null;

            using (var reader = XmlReader.Create(new StringReader(serialized)))
                return (SentryConfig)serializer.ReadObject(reader);
        }
    }
}
