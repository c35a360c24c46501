/*
 * XML shape of the appliance section: a stationmanager-config root in no namespace, holding an
 * optional appliance-mode element with a boolean enabled attribute.
 */
namespace SolbeVex.StationManagerServer.Config.Appliance
{
    using System;
    using System.Xml.Serialization;

    [Serializable]
    [XmlRootAttribute("stationmanager-config", Namespace = "")]
    public class StationManagerApplianceConfig
    {
        [XmlElement("appliance-mode")]
        public ApplianceModeConfig ApplianceMode { get; set; }

        [Serializable]
        public class ApplianceModeConfig
        {
            /// <summary>
            /// When the attribute is absent it deserializes as false, while an absent
            /// appliance-mode element leaves ApplianceMode null.
            /// </summary>
            [XmlAttribute("enabled")]
            public bool Enabled { get; set; }
        }
    }
}
