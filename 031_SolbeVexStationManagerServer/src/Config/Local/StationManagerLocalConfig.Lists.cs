using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SolbeVex.StationManagerServer.Config.Local
{
  /// <summary>
  /// Layout of the local settings file; each Specified flag marks whether the value came from the
  /// file. The settings, their Specified flags and the item classes are in the other part.
  /// </summary>
  [XmlRoot("stationmanager-config", Namespace = "", ElementName = "stationmanager-config", IsNullable = false), Serializable]
  public partial class StationManagerLocalConfig
  {
    [XmlArray("services")]
    [XmlArrayItem("service")]
    public List<ServiceConfig> Services { get; set; }

    [XmlArray("stations")]
    [XmlArrayItem("station")]
    public List<StationConfig> Stations { get; set; }
  }
}
