/*
 * Data classes for a mount: its identity, a media source, a multiplexer and a router.
 * XmlSerializer writes the settings, and skips the run-time status fields marked XmlIgnore.
 * MediaSourceModel stores its IPEndPoint in XML as text through a string property. The MountModel
 * constructor creates the three sub-models.
 */
using System;
using System.Xml.Serialization;
using System.Net;

namespace SolbeVex.MediaProxy.Common.WCF
{
    [Serializable()]
    public class MountModel
    {
        public MountModel()
        {
            // Creating the sub-models here means a new MountModel has non-null Source, Multiplexer
            // and Router, so callers can set nested fields without null checks.
            this.Source = new MediaSourceModel();
            this.Multiplexer = new MediaMultiplexerModel();
            this.Router = new MediaRouterModel();
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        public bool Online { get; set; }

        /// <summary>
        /// Status and UpdateTime are run-time state and are kept out of the XML, as are the
        /// counters and timestamps in the sub-models.
        /// </summary>
        [XmlIgnore]
        public string Status { get; set; }
        [XmlIgnore]
        public DateTime UpdateTime { get; set; }

        public MediaSourceModel Source { get; set; }
        public MediaMultiplexerModel Multiplexer { get; set; }
        public MediaRouterModel Router { get; set; }

        //url preview player
        public string PreviewUrl { get; set; }
        public string PreviewType { get; set; }
    }

    [Serializable()]
    public class MediaSourceModel
    {
        public string ServerType { get; set; }
        /// <summary>
        /// XmlSerializer cannot write an IPEndPoint directly, so the endpoint is read and written
        /// through ServerEndpointText instead.
        /// </summary>
        [XmlIgnore]
        public IPEndPoint ServerEndpoint { get; set; }

        [XmlElement("ServerEndpoint")]
        public string ServerEndpointText
        {
            get { return this.ServerEndpoint == null ? null : this.ServerEndpoint.ToString(); }
            set { this.ServerEndpoint = ParseEndpoint(value); }
        }

        private static IPEndPoint ParseEndpoint(string value)
        {
            // Null or empty text gives a null endpoint, which matches the getter returning null
            // for a null endpoint.
            if (string.IsNullOrEmpty(value))
                return null;
            // Taking the last colon keeps IPv6 colons in the host. For "[::1]:8000" the colon is
            // at index 5, the host "[::1]" is trimmed to "::1" and the port is 8000. Text with no
            // colon gives -1 here, and Substring then throws ArgumentOutOfRangeException.
            int colon = value.LastIndexOf(':');
            string host = value.Substring(0, colon).Trim('[', ']');
            // The port is parsed with the invariant culture, and non-numeric text throws
            // FormatException.
            int port = int.Parse(value.Substring(colon + 1), System.Globalization.CultureInfo.InvariantCulture);
            return new IPEndPoint(IPAddress.Parse(host), port);
        }

        [XmlIgnore]
        public string EncoderVersion { get; set; }
        [XmlIgnore]
        public DateTime StartTime { get; set; }
        [XmlIgnore]
        public string ContentType { get; set; }
        [XmlIgnore]
        public bool Connected { get; set; }
        [XmlIgnore]
        public long BytesRead { get; set; }
        [XmlIgnore]
        public long PacketsRead { get; set; }
    }

    [Serializable()]
    public class MediaMultiplexerModel
    {
        /// <summary>
        /// OutputType, the ad lookup URLs, CuepointType and CuePointDelayCorrection are written to
        /// XML; the fields below are run-time only.
        /// </summary>
        public string OutputType { get; set; }

        //ad insertion
        public string NowPlayingUrl { get; set; }
        public string AdLookupUrl { get; set; }
        public string CuepointType { get; set; }
        public TimeSpan CuePointDelayCorrection { get; set; }

        //cuepoint
        [XmlIgnore]
        public TimeSpan MediaDriftTime { get; set; }
        [XmlIgnore]
        public TimeSpan MachineDriftTime { get; set; }
        [XmlIgnore]
        public DateTime InternalTime { get; set; }
        [XmlIgnore]
        public int CuePointsSent { get; set; }

        /// <summary>
        /// These replacement fields are run-time only, like the drift and cue-point counters above
        /// them.
        /// </summary>
        [XmlIgnore]
        public MediaReplacementStatus MediaReplacementStatus { get; set; }
        [XmlIgnore]
        public string MediaReplacementFilename { get; set; }
    }

    [Serializable()]
    public class MediaRouterModel
    {
        /// <summary>
        /// Only ServerType and ServerAddress go to XML; the heartbeat, buffer and traffic counters
        /// are run-time state.
        /// </summary>
        public string ServerType { get; set; }
        public string ServerAddress { get; set; }

        [XmlIgnore]
        public int HeartBeat { get; set; }
        [XmlIgnore]
        public DateTime ConnectionTime { get; set; }
        [XmlIgnore]
        public int BufferPacketCount { get; set; }
        [XmlIgnore]
        public bool Connected { get; set; }
        [XmlIgnore]
        public long BytesSent { get; set; }
        [XmlIgnore]
        public long PacketsSent { get; set; }
    }
}
