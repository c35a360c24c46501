using System;
using System.Xml.Serialization;

namespace SolbeVex.Common.SysInfo
{
    /// <summary>
    /// What a Station Manager reports about its host to the sysinfo service; the programs derive
    /// from it to add their own parts and root element name.
    /// </summary>
    public class StationManagerInfo
    {
        [XmlElement("id")]
        public Guid Id { get; set; }

        [XmlElement("machine-name")]
        public string MachineName { get; set; }

        [XmlElement("os-version")]
        public string OsVersion { get; set; }

        [XmlElement("clr-version")]
        public string ClrVersion { get; set; }

        [XmlElement("processor-count")]
        public int ProcessorCount { get; set; }
    }

    /// <summary>
    /// Builds a T filled in with the facts of this machine.
    /// </summary>
    public class StationManagerInfoFactory<T> : IStationManagerInfoFactory<T> where T : StationManagerInfo, new()
    {
        public T Create(Guid id)
        {
            return new T
            {
                Id = id,
                MachineName = Environment.MachineName,
                OsVersion = Environment.OSVersion.VersionString,
                ClrVersion = Environment.Version.ToString(),
                ProcessorCount = Environment.ProcessorCount
            };
        }
    }
}
