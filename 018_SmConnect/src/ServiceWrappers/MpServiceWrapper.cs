/*
 * Wraps the station client service of one component instance. Initialize must run first: it
 * creates the service, attaches its station added and removed handlers, and starts it with WCF
 * settings made for the instance id. After that the wrapper exposes the service's station list,
 * builds status snapshots per station and saves cuepoint delay corrections. It also re-raises
 * station changes as events that carry only the station name.
 */
namespace SmConnect.ServiceWrappers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using SolbeVex.Common.Wcf.Settings;
    using SolbeVex.Common.Events;
    using SolbeVex.Common.Logging;
    using WcfServices.MediaProxy;
    using SolbeVex.MediaProxy.Common.WCF;

    public class MpServiceWrapper : BaseServiceWrapper
    {
        private WcfClientSettings clientSettings;
        private StationClientService mpStationService;

        public MpServiceWrapper(Version version)
        {
            Version = version;
        }

        public Version Version { get; private set; }

        /// <summary>
        /// Returns null until Initialize has created the service, and the service's own list
        /// afterwards.
        /// </summary>
        public List<StationModel> Stations
        {
            get
            {
                if (this.mpStationService == null)
                {
                    return null;
                }
                return this.mpStationService.Stations; 
            }           
        }

        public override void Initialize(WcfSettingsFactory wcfSettingsFactory, Guid instanceId)
        {
            base.Initialize(wcfSettingsFactory, instanceId);

            this.Logger.LogMessage("Connecting Media Proxy Client");
            // Logger comes from the base class, and SmClient sets it before calling Initialize.
            this.mpStationService = new StationClientService();
            this.mpStationService.Logger = Logger.GetLogger(mpStationService);

            clientSettings = wcfSettingsFactory.Create(instanceId);

            this.mpStationService.StationAdded += OnMpStationAdded;
            this.mpStationService.StationRemoved += OnMpStationRemoved;
            

            this.mpStationService.StartUp(clientSettings, null);
        }

        public override void Dispose()
        {
            this.mpStationService.Dispose();
        }

        public StationStatus GetStationStatus(string stationName)
        {
            if (stationName == null)
            {
                throw new ArgumentNullException("stationName");
            }

            StationStatus stationStatus = new StationStatus();
            // Matching is exact and case-sensitive on the name, and the first station found is
            // used. A name with no match raises InvalidOperationException.
            var mpStation = this.Stations.FirstOrDefault(s => s.Name == stationName);

            if (mpStation == null)
            {
                throw new InvalidOperationException(string.Format("Cannot find station '{0}'", stationName));
            }

            stationStatus.Name = mpStation.Name;
            stationStatus.CuepointDelay = mpStation.CuePointDelayCorrection;
            // A null mount list gives an empty list. A mount counts as streaming only when it has
            // a router that is connected, so a mount with no router reports false.
            stationStatus.Mounts = mpStation.MountPoints == null ?
                                        new List<MountInfo>() :
                                        mpStation.MountPoints.Select(m => new MountInfo
                                        {
                                            Name = m.Name,
                                            Streaming = m.Router != null && m.Router.Connected
                }).ToList();

            return stationStatus;
        }
        public void SetCuepointDelay(string stationName, TimeSpan delay)
        {
            if (stationName == null)
            {
                throw new ArgumentNullException("stationName");
            }
            // Unlike Stations, which returns null in this case, this method throws when it is
            // called before Initialize.
            if (this.mpStationService == null)
            {
                throw new InvalidOperationException("Media Proxy service isn't initialized");
            }

            this.mpStationService.SaveCuepointDelayCorrection(stationName, delay);
        }

        /// <summary>
        /// Each event starts with an empty handler, so it can be raised without a null check even
        /// when nothing is subscribed.
        /// </summary>
        public event Action<string> StationAdded = e => { };
        private void OnMpStationRemoved(object sender, StationModel station)
        {
            // A null station is logged as a warning and no event is raised.
            if (station == null)
            {
                Logger.LogMessage("OnMpStationRemoved - empty event", LogMessageType.Warning);
                return;
            }
            this.StationRemoved(station.Name); 
        }

        public event Action<string> StationRemoved = e => { };
        private void OnMpStationAdded(object sender, StationModel station)
        {
            if (station == null)
            {
                Logger.LogMessage("OnMpStationAdded - empty event", LogMessageType.Warning);
                return;
            }

            this.StationAdded(station.Name);
        }
    }
}
