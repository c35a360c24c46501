/*
 * Defines the media proxy settings that XmlSerializer reads and writes under a GlobalConfig root
 * element. The constructor fills in defaults (timeouts in milliseconds, ports, an empty station
 * list), and deserialization overwrites only the elements that are present. Most serialised
 * settings pair a property with an XxxSpecified flag. The property setter raises the flag, and
 * XmlSerializer writes the element only while the flag is true. The constructor assigns backing
 * fields directly, so untouched defaults are left out when saving, while values set in code or
 * read from a file are written back. GetPublicHttpServers returns the configured hosts without
 * duplicates, or a built-in host list.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Linq;

namespace SolbeVex.MediaProxy.Config
{

    [Serializable]
    [XmlRoot(ElementName = "GlobalConfig")]
    public class MediaProxyLocalConfig
    {
        /// <summary>
        /// Builds a new list on every get, so a caller can change the returned list without
        /// affecting later calls.
        /// </summary>
        [XmlIgnore]
        private static List<String> DefaultPublicHttpServers
        {
            get
            {
                return new List<string>{"www.google.com", "www.microsoft.com", "www.apple.com"};
            }
        }

        public MediaProxyLocalConfig()
        {
            // HeartbeatInterval (5 s) and StatusLogInterval (2 min) are XmlIgnore, so they are
            // never read from or written to the file.
            HeartbeatInterval = 5*1000;
            StatusLogInterval = 2*60*1000;
            // Backing fields are assigned directly rather than through the setters, so each
            // Specified flag stays false and these defaults are not written by SaveConfig.
            stopTimeout = 5 * 1000;
            mediaRelayAckTimeout = 10 * 1000;
            mediaRelayReceiveTimeout = 15 * 1000;
            mediaRelaySendTimeout = 15 * 1000;
            rtmpTcpPort = 1935;
            serviceTcpPort = 31313;
            serviceHttpPort = 31314;
            activeReconnectionTimeoutMs = 300;
            passiveReconnectionTimeoutMs = 15000;
            // PublicHttpServers is not initialised and stays null unless the file contains the
            // element. GetPublicHttpServers handles that case.
            Stations = new List<StationLocalConfig>();
        }

        [XmlIgnore]
        public Int32 HeartbeatInterval { get; set; }
        [XmlIgnore]
        public Int32 StatusLogInterval { get; set; }

        [XmlElement]
        public Int32 StopTimeout
        {
            get { return stopTimeout; }
            // Assigning the property, including assignment by XmlSerializer during load, marks the
            // element for output on the next save.
            set { stopTimeout = value; StopTimeoutSpecified = true; }
        }
        private Int32 stopTimeout;
        [XmlIgnore]
        public bool StopTimeoutSpecified { get; set; }

        [XmlElement]
        public bool DumpInput
        {
            get { return dumpInput; }
            set { dumpInput = value; DumpInputSpecified = true; }
        }
        private Boolean dumpInput;
        [XmlIgnore]
        public bool DumpInputSpecified { get; set; }

        [XmlElement]
        public bool DumpOutput
        {
            get { return dumpOutput; }
            set { dumpOutput = value; DumpOutputSpecified = true; }
        }
        private Boolean dumpOutput;
        [XmlIgnore]
        public bool DumpOutputSpecified { get; set; }

        [XmlElement]
        public UInt32 MaxPacketSize
        {
            get { return maxPacketSize; }
            set { maxPacketSize = value; MaxPacketSizeSpecified = true; }
        }
        /// <summary>
        /// A default of 0 is not flagged as specified, so it is omitted from saved files.
        /// </summary>
        private UInt32 maxPacketSize = 0;
        [XmlIgnore]
        public bool MaxPacketSizeSpecified { get; set; }

        [XmlElement]
        public Int32 MediaRelayAckTimeout
        {
            get { return mediaRelayAckTimeout; }
            set { mediaRelayAckTimeout = value; MediaRelayAckTimeoutSpecified = true; }
        }

        private Int32 mediaRelayAckTimeout;
        [XmlIgnore]
        public bool MediaRelayAckTimeoutSpecified { get; set; }

        [XmlElement]
        public Int32 MediaRelayReceiveTimeout
        {
            get { return mediaRelayReceiveTimeout; }
            set { mediaRelayReceiveTimeout = value; MediaRelayReceiveTimeoutSpecified = true; }
        }

        private Int32 mediaRelayReceiveTimeout;
        [XmlIgnore]
        public bool MediaRelayReceiveTimeoutSpecified { get; set; }

        [XmlElement]
        public Int32 MediaRelaySendTimeout
        {
            get { return mediaRelaySendTimeout; }
            set { mediaRelaySendTimeout = value; MediaRelaySendTimeoutSpecified = true; }
        }

        private Int32 mediaRelaySendTimeout;
        [XmlIgnore]
        public bool MediaRelaySendTimeoutSpecified { get; set; }

        [XmlElement]
        public Int32 RtmpTcpPort
        {
            get { return rtmpTcpPort; }
            set { rtmpTcpPort = value; RtmpTcpPortSpecified = true; }
        }
        private Int32 rtmpTcpPort;
        [XmlIgnore]
        public bool RtmpTcpPortSpecified { get; set; }

        [XmlElement]
        public Int32 ServiceTcpPort
        {
            get { return serviceTcpPort; }
            set { serviceTcpPort = value; ServiceTcpPortSpecified = true; }
        }
        private Int32 serviceTcpPort;
        [XmlIgnore]
        public bool ServiceTcpPortSpecified { get; set; }

        [XmlElement]
        public Int32 ServiceHttpPort
        {
            get { return serviceHttpPort; }
            set { serviceHttpPort = value; ServiceHttpPortSpecified = true; }
        }
        private Int32 serviceHttpPort;
        [XmlIgnore]
        public bool ServiceHttpPortSpecified { get; set; }

        [XmlArray("stations")]
        [XmlArrayItem("station")]
        public List<StationLocalConfig> Stations { get; set; }

        /// <summary>
        /// Each host is stored as a Host child element under PublicHttpServers.
        /// </summary>
        [XmlArray("PublicHttpServers")]
        [XmlArrayItem("Host")]
        public List<String> PublicHttpServers { get; set; }

        [XmlIgnore]
        public Boolean ActiveReconnectionTimeoutMsSpecified { get; set; }
        [XmlElement]
        public Int32 ActiveReconnectionTimeoutMs
        {
            get { return activeReconnectionTimeoutMs; }
            set { activeReconnectionTimeoutMs = value; ActiveReconnectionTimeoutMsSpecified = true; }
        }
        private Int32 activeReconnectionTimeoutMs;

        [XmlIgnore]
        public Boolean PassiveReconnectionTimeoutMsSpecified { get; set; }
        [XmlElement]
        public Int32 PassiveReconnectionTimeoutMs
        {
            get { return passiveReconnectionTimeoutMs; }
            set { passiveReconnectionTimeoutMs = value; PassiveReconnectionTimeoutMsSpecified = true; }
        }
        private Int32 passiveReconnectionTimeoutMs;


        public List<String> GetPublicHttpServers()
        {
            // A null or empty list falls back to the built-in hosts.
            if (this.PublicHttpServers == null || this.PublicHttpServers.Count == 0)
            {
                return DefaultPublicHttpServers;
            }
            // Distinct is case-sensitive and keeps the first occurrence's order: [a, b, a, A]
            // becomes [a, b, A]. The result is a new list, not the stored one.
            return this.PublicHttpServers.Distinct().ToList();
        }
    }
}
