/*
 * Describes a mount's output router. Its server type and address are stored settings, while the
 * XmlIgnore properties hold connection state and heartbeat, buffer and traffic counters that XML
 * serialization skips.
 */
using System;
using System.Xml.Serialization;

namespace SolbeVex.MediaProxy.Common.WCF
{
    [Serializable]
    public class MediaRouterModel
    {
        public String ServerType { get; set; }

        public String ServerAddress { get; set; }

        [XmlIgnore]
        public Int32 HeartBeat { get; set; }

        [XmlIgnore]
        public DateTime ConnectionTime { get; set; }

        [XmlIgnore]
        public Int32 BufferPacketCount { get; set; }

        [XmlIgnore]
        public Boolean Connected { get; set; }

        [XmlIgnore]
        public Int64 BytesSent { get; set; }

        [XmlIgnore]
        public Int64 PacketsSent { get; set; }
    }
}
