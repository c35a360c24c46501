/*
 * XML document that SysInfoService posts: a station-manager-info root that extends
 * StationManagerInfo with a stations list and a components list, and writes each list entry as
 * attributes.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using SolbeVex.Common.SysInfo;

namespace SolbeVex.StationManagerServer.Services.SysInfo
{
    [XmlRoot(ElementName = "station-manager-info")]
    public class StationManagerServerInfo : StationManagerInfo
    {
        /// <summary>
        /// Both lists start empty, so SysInfoService can append to them without null checks.
        /// </summary>
        public StationManagerServerInfo()
        {
            Stations = new List<StationInfo>();
            Components = new List<ComponentInfo>();
        }

        [XmlArray("stations"), XmlArrayItem("station")]
        public List<StationInfo> Stations { get; set; }

        [XmlArray("components"), XmlArrayItem("component")]
        public List<ComponentInfo> Components { get; set; }
    }

    [Serializable]
    public class StationInfo
    {
        /// <summary>
        /// A string, which SysInfoService fills from the numeric station Id using the invariant
        /// culture.
        /// </summary>
        [XmlAttribute("id")]
        public string Id { get; set; }
    }

    [Serializable]
    public class ComponentInfo
    {
        [XmlAttribute("type")]
        public string Type { get; set; }

        [XmlAttribute("version")]
        public string Version { get; set; }
    }
}
