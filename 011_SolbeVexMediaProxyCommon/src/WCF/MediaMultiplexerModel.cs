/*
 * Carries a mount's multiplexer settings and live state between server and client.
 */
using System;
using System.Xml.Serialization;

namespace SolbeVex.MediaProxy.Common.WCF
{
    [Serializable]
    public class MediaMultiplexerModel
    {
        public String OutputType { get; set; }
        public String NowPlayingUrl { get; set; }
        public String AdLookupUrl { get; set; }
        public String CuepointType { get; set; }
        public TimeSpan CuePointDelayCorrection { get; set; }

        /// <summary>
        /// Properties marked XmlIgnore from here on are runtime figures that XmlSerializer skips,
        /// so only the output type, both URLs, cue-point type and delay correction are written to
        /// XML.
        /// </summary>
        [XmlIgnore]
        public TimeSpan MediaDriftTime { get; set; }
        
        [XmlIgnore]
        public TimeSpan MachineDriftTime { get; set; }
        
        [XmlIgnore]
        public DateTime InternalTime { get; set; }

        [XmlIgnore]
        public int CuePointsSent { get; set; }

        [XmlIgnore]
        public MediaReplacementStatus MediaReplacementStatus { get; set; }

        [XmlIgnore]
        public String MediaReplacementFilename { get; set; }
    }
}
