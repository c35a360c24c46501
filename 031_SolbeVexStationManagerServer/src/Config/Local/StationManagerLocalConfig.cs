using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SolbeVex.StationManagerServer.Config.Local
{
  /// <summary>
  /// Layout of the local settings file; each Specified flag marks whether the value came from the
  /// file.
  /// </summary>
  [XmlRoot("stationmanager-config", Namespace = "", ElementName = "stationmanager-config", IsNullable = false), Serializable]
  public class StationManagerLocalConfig
  {
    [XmlElement("dist-files")]
    public string DistFilesUri { get; set; }

    /// <summary>
    /// XmlSerializer reads and writes these flags by naming convention, so an element is written
    /// only when its flag is true.
    /// </summary>
    [XmlIgnore]
    public bool DistFilesUriSpecified;

    /// <summary>
    /// A negative value is read as an infinite timeout.
    /// </summary>
    [XmlElement("download-timeout-sec")]
    public double DownloadTimeoutSec { get; set; }

    [XmlIgnore]
    public bool DownloadTimeoutSecSpecified;
    
	[XmlElement("problem-timeout-sec")]
    public double ProblemTimeoutSec { get; set; }

    [XmlIgnore]
    public bool ProblemTimeoutSecSpecified;
    
    [XmlElement("error-timeout-sec")]
    public double ErrorTimeoutSec { get; set; }

    [XmlIgnore]
    public bool ErrorTimeoutSecSpecified;
    
    [XmlElement("sys-info-service-notify-period-hour")]
    public double SysInfoServiceNotifyPeriodHour { get; set; }

    [XmlIgnore]
    public bool SysInfoServiceNotifyPeriodHourSpecified;

    [XmlElement("event-service-polling-period-seconds")]
    public double EventServicePollingPeriodSeconds { get; set; }

    [XmlIgnore]
    public bool EventServicePollingPeriodSecondsSpecified;

	[XmlElement("connection-limit")]
	public int ConnectionLimit { get; set; }

	[XmlIgnore]
	public bool ConnectionLimitSpecified;
    
    [XmlArray("services")]
    [XmlArrayItem("service")]
    public List<ServiceConfig> Services { get; set; }

    [XmlArray("stations")]
    [XmlArrayItem("station")]
    public List<StationConfig> Stations { get; set; }

    [Serializable]
    public class ServiceConfig
    {
      [XmlAttribute("name")]
      public string Name { get; set; }
      
      [XmlAttribute("svc-url")]
      public string ServiceUri { get; set; }
    }
    
    [Serializable]
    public class StationConfig
    {
      [XmlAttribute("name")]
      public string Name { get; set; }
      
      [XmlAttribute("password")]
      public string Password { get; set; }
      
      /// <summary>
      /// Not set when saving, and XmlSerializer then leaves the password attribute out.
      /// </summary>
      [XmlIgnore]
      public bool PasswordSpecified;
      
      [XmlAttribute("active")]
      public bool Active { get; set; }
      
      /// <summary>
      /// Never set on save, so the active attribute is not written back.
      /// </summary>
      [XmlIgnore]
      public bool ActiveSpecified;
    }
  }
}
