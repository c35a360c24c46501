/*
 * Holds per-station local settings, keyed by station name. The two buffer values are kept as text
 * so that ServerConfigManager can fall back to the provisioned values when they are not integers.
 */
namespace SolbeVex.MediaProxy.Config
{
    using System.Xml.Serialization;

    public class StationLocalConfig
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlElement(ElementName = "cuepoint-delay-correction-ms")]
        public int CuePointDelayCorrectionMs { get; set; }

        [XmlElement(ElementName = "cuepoint-buffer-ms")]
        public string CuepointBufferMs { get; set; }

        [XmlElement(ElementName = "audio-grouper-buffer-ms")]
        public string AudioGrouperBufferMs { get; set; }
    }
}
