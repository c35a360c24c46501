/*
 * Builds station mediators by resolving them from a Unity container, then binding each one to a
 * station service before it initialises. The order matters. StationServiceId goes in first because
 * the Logger setter copies it into the log context. The service must be started before Initialize,
 * which subscribes to the service's mount events and reads its name and mounts.
 */
namespace SolbeVex.MediaEncoder.UI.Factories
{
    #region Namespaces

    using SolbeVex.Common.Logging.Logger;
    using SolbeVex.Common.Wcf.Settings;
    using SolbeVex.MediaEncoder.UI.Mediators;
    using SolbeVex.MediaEncoder.UI.ViewModels;
    using SolbeVex.MediaEncoder.UI.WcfServices;

    using Unity;
    #endregion

    public class StationMediatorFactory : IStationMediatorFactory
    {
        public IUnityContainer Container { private get; set; }

        public StationMediator CreateStationMediator(string stationServiceId, ILogger logger)
        {
            var stationMediator = Container.Resolve<StationMediator>();
            stationMediator.StationServiceId = stationServiceId;
            stationMediator.Logger = logger.GetLogger(stationMediator);
            // WCF client settings are resolved from the same container and passed with the id that
            // identifies the station service.
            stationMediator.StationService.StartUp(Container.Resolve<WcfClientSettings>(), stationServiceId);

            stationMediator.Initialize();

            return stationMediator;
        }
    }
}
