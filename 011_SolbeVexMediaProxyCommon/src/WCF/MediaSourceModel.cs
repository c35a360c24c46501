/*
 * Describes a mount's input source. Only ServerType and the endpoint text are written to XML; the
 * rest are live encoder and read statistics.
 */
using System;
using System.Net;
using System.Xml.Serialization;

namespace SolbeVex.MediaProxy.Common.WCF
{
    [Serializable]
    public class MediaSourceModel
    {
        public String ServerType { get; set; }

        [XmlIgnore]
        public IPEndPoint ServerEndpoint { get; set; }

        /// <summary>
        /// The endpoint round-trips through XML as text. The setter splits at the last colon and
        /// strips brackets, so "[::1]:8000" gives address ::1 and port 8000. Null or empty text
        /// clears the endpoint, and text with no colon throws.
        /// </summary>
        [XmlElement("ServerEndpoint")]
        public String ServerEndpointText
        {
            get { return ServerEndpoint == null ? null : ServerEndpoint.ToString(); }
            set
            {
                if (String.IsNullOrEmpty(value)) { ServerEndpoint = null; return; }
                int colon = value.LastIndexOf(':');
                ServerEndpoint = new IPEndPoint(IPAddress.Parse(value.Substring(0, colon).Trim('[', ']')), Int32.Parse(value.Substring(colon + 1)));
            }
        }

        [XmlIgnore]
        public string EncoderVersion { get; set; }

        [XmlIgnore]
        public DateTime StartTime { get; set; }

        [XmlIgnore]
        public String ContentType { get; set; }

        [XmlIgnore]
        public Boolean Connected { get; set; }

        [XmlIgnore]
        public Int64 BytesRead { get; set; }

        [XmlIgnore]
        public Int64 PacketsRead { get; set; }
    }
}
