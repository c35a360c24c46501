using System;
using System.Net;
using System.Xml.Serialization;

namespace SolbeVex.MediaProxy.Common.WCF
{
    /// <summary>
    /// Source side of a mount; only ServerType and ServerEndpoint take part in XML serialization.
    /// </summary>
    [Serializable]
    public class MediaSourceModel
    {
        public String ServerType { get; set; }

        public IPEndPoint ServerEndpoint { get; set; }

        /// <summary>
        /// Runtime statistics below are excluded from XML serialization.
        /// </summary>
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
