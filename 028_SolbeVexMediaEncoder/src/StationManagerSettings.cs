/*
 * Gives the core its settings from the host: GetStwcueServiceUrl reads the stwcueService value
 * from the MediaProxy section.
 */
namespace SolbeVex.MediaEncoder
{
    using SolbeVex.Component.Server.AddIn.AddInViews.V2000;
    using SolbeVex.MediaEncoder.Core;

    public class StationManagerSettings : IStationManagerSettings
    {
        public ServerHostView ServerHostView { get; set; }

        public string GetStwcueServiceUrl()
        {
            return ServerHostView.GetSetting("MediaProxy", "stwcueService");
        }
    }
}
