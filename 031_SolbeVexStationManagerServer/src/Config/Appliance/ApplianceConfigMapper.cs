/*
 * Copies the appliance-mode flag from a deserialized appliance section into the shared
 * StationManagerConfig. The base mapper is constructed with the section name "appliance".
 */
namespace SolbeVex.StationManagerServer.Config.Appliance
{
    using SolbeVex.Common.Logging;
    using SolbeVex.Common.Config;
    using Logger = SolbeVex.Common.Logging.Logger;

    public class ApplianceConfigMapper : XmlConfigMapper<StationManagerConfig, StationManagerApplianceConfig>
    {
        public ApplianceConfigMapper(Logger.ILogger logger) : base("appliance", logger)
        {
        }

        protected override void ApplyNewConfig(StationManagerApplianceConfig newConfig)
        {
            // A missing section or appliance-mode element returns early, so ApplianceModeEnabled
            // keeps its previous value instead of being reset to false.
            if (newConfig == null)
            {
                return;
            }

            if (newConfig.ApplianceMode == null)
            {
                return;
            }

            Config.ApplianceModeEnabled = newConfig.ApplianceMode.Enabled;
        }
    }
}
