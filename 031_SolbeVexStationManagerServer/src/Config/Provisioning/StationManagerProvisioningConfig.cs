/*
 * XmlSerializer model for the provisioning document rooted at stationmanager-config in the empty
 * namespace. It holds an optional error code, the component list with its distpath base, services,
 * and stations with their logging settings and mounts. Constructors create every nested object and
 * list, so elements missing from a document leave empty values rather than null. The provisioning
 * mapper relies on this when it reads Components and each station's Logging without checks.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SolbeVex.StationManagerServer.Config.Provisioning
{
  [XmlRoot(Namespace = "", ElementName = "stationmanager-config"), Serializable]
  public class StationManagerProvisioningConfig
  {
    [XmlElement("components")]
    public ComponentsConfig Components { get; set; }

		/// <summary>
		/// Any value other than AccountDisabled makes the mapper skip the document.
		/// </summary>
		[XmlElement("errorcode")]
		public string ErrorCode { get; set; }
    
    [XmlArray("services")]
    [XmlArrayItem("service")]
    public List<ServiceConfig> Services { get; set; }

    [XmlArray("stations")]
    [XmlArrayItem("station")]
    public List<StationConfig> Stations { get; set; }
    
    public StationManagerProvisioningConfig()
    {
      Components = new ComponentsConfig();
      Services = new List<ServiceConfig>();
      Stations = new List<StationConfig>();
    }
    
    [Serializable]
    public class ComponentsConfig
    {
      [XmlAttribute("distpath")]
      public string Distpath { get; set; }
      
      /// <summary>
      /// XmlElement on a list writes each component directly under components with no wrapper
      /// element, unlike the services and stations arrays.
      /// </summary>
      [XmlElement("component")]
      public List<ComponentConfig> Components { get; set; }
      
      public ComponentsConfig()
      {
        Components = new List<ComponentConfig>();
      }
    }
    
    [Serializable]
    public class ComponentConfig
    {
      /// <summary>
      /// The type attribute supplies the add-in name that entries are matched on.
      /// </summary>
      [XmlAttribute("type")]
      public string Name { get; set; }
      
      [XmlAttribute("version")]
      public string Version { get; set; }
      
      /// <summary>
      /// May be relative, in which case the mapper resolves it against distpath.
      /// </summary>
      [XmlAttribute("distfile")]
      public string PackageUri { get; set; }
    }
    
    [Serializable]
    public class ServiceConfig
    {
      [XmlAttribute("name")]
      public string Name { get; set; }
      
      [XmlAttribute("svcurl")]
      public string ServiceUri { get; set; }
    }
    
    [Serializable]
    public class StationConfig
    {
      [XmlAttribute("name")]
      public string Name { get; set; }
      
      [XmlAttribute("id")]
      public int Id { get; set; }
      
      /// <summary>
      /// A missing attribute reads as false.
      /// </summary>
      [XmlAttribute("enabled")]
      public bool Enabled { get; set; }
      
      [XmlElement("logging")]
      public LoggingConfig Logging { get; set; }

      [XmlArray("mounts")]
      [XmlArrayItem("mount")]
      public List<MountConfig> Mounts { get; set; }
      
      public StationConfig()
      {
        Logging = new LoggingConfig();
        Mounts = new List<MountConfig>();
      }
      
      [Serializable]
      public class LoggingConfig
      {
        /// <summary>
        /// Delays are whole seconds, converted with TimeSpan.FromSeconds by the mapper.
        /// </summary>
        [XmlAttribute("minDelay")]
        public int MinDelay { get; set; }
        
        [XmlAttribute("maxDelay")]
        public int MaxDelay { get; set; }
        
        [XmlAttribute("delayFactor")]
        public int DelayFactor { get; set; }
        
        [XmlAttribute("maxFileSize")]
        public int MaxFileSize { get; set; }
        
        /// <summary>
        /// Free text matched case-insensitively against FilterLevelLookup. Unknown text yields the
        /// default level.
        /// </summary>
        [XmlAttribute("level")]
        public string Level { get; set; }
        
        [XmlAttribute("msinfo")]
        public bool MsInfo { get; set; }
        
        [XmlAttribute("enabled")]
        public bool Enabled { get; set; }
      }
      
      [Serializable]
      public class MountConfig
      {
        [XmlAttribute("name")]
        public string Name { get; set; }
        
        [XmlAttribute("id")]
        public int Id { get; set; }
        
        /// <summary>
        /// Copied onto the matching mount, so false disables that mount.
        /// </summary>
        [XmlAttribute("enabled")]
        public bool Enabled { get; set; }
      }
    }
  }
}
