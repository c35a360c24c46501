/*
 * Runs the media proxy's servers and stations for the host. Initialize loads the local config from
 * the host storage directory and builds the station list, the cue point processor, the
 * provisioning config manager, and the stream, RTMP, cue listener, status and WCF station
 * services. Start then wires loggers and events and starts those services, and Stop undoes this.
 * ServerHostView and Logger must be set before Initialize, and Initialize must run before Start,
 * because both read the objects it creates. Station add, modify and remove events feed a mount
 * count that reaches the host only when it changes, and a one-shot heartbeat timer rechecks
 * servers and stations and reports a health status.
 */
using SolbeVex.Common.Network;
using SolbeVex.Common.Wcf.Helpers;
using SolbeVex.Component.Server.AddIn.AddInViews.V2000;
using SolbeVex.Component.Server.AddIn.AddInViews.V2000.Data;
using SolbeVex.MediaProxy.Config;
using SolbeVex.MediaProxy.Core;
using SolbeVex.MediaProxy.Listeners;
using SolbeVex.MediaProxy.Processors;
using SolbeVex.MediaProxy.Streamers;
using SolbeVex.MediaProxy.WCF;
using SolbeVex.Server.AddInBase;
using System;
using System.Threading;
using System.Collections.Generic;
using System.IO;
using SolbeVex.Common;
using System.Globalization;
using LogMessageType = SolbeVex.Common.Logging.LogMessageType;

namespace SolbeVex.MediaProxy
{
    public class MediaProxyController
    {
        /// <summary>
        /// The Timer constructor that takes only a callback leaves the timer disarmed. Status runs
        /// only after Start gives this timer a due time and period.
        /// </summary>
        private readonly Timer statusTimer;
        /// <summary>
        /// Used as a one-shot timer that Monitor rearms at its end, so one health check finishes
        /// before the next is scheduled.
        /// </summary>
        private readonly Timer heartbeatTimer;
        private StationService stationService;
        private Stations stationList;
        private FileUpdater configUpdater;
        private ServerConfigManager provisioningConfig;
        private LocalConfigManager localConfigManager;
        private StreamServer streamerServer;
        private RtmpServer rtmpServer;
        private AlredorCueListener alredorCueListener;
        private StatusServer statusServer;
        private CuePointProcessor cuepointProcessor;
        private bool rtmpEnabled;
        private readonly object mountsStateUpdateLock = new object();
        /// <summary>
        /// Guards heartbeatActive and the arming of heartbeatTimer, so that Stop and a running
        /// Monitor cannot interleave between checking the flag and rearming.
        /// </summary>
        private readonly object heartbeatLock = new object();
        private bool heartbeatActive;
        /// <summary>
        /// Both counts start at -1, a value the computed streaming count never takes, so the first
        /// ComputeMountsStateAndRaiseEvent call always raises MountsStateHasChanged.
        /// </summary>
        private int currentNumberOfStreamingMounts = -1;
        private int currentTotalNumberOfMounts = -1;

        public SolbeVex.Common.Logging.Logger.ILogger Logger { get; set; }

        public List<Guid> EndpointIds { get; }

        public ServerHostView ServerHostView { get; set; }

        /// <summary>
        /// Both events start with an empty handler, so raising them with no outside subscriber is
        /// harmless.
        /// </summary>
        public event EventHandler<AddInStatusEventArgs> Heartbeat = (a, b) => { };

        public event EventHandler<MountsStateEventArgs> MountsStateHasChanged = (a, b) => { };

        public Stations Stations { get { return stationList; } }

        public bool RtmpEnabled
        {
            get { return rtmpEnabled; }
            set
            {
                // The RTMP server is started or stopped only when the value actually changes;
                // assigning the current value does nothing. rtmpServer is created in Initialize,
                // so the value must not change before then.
                if (value == rtmpEnabled)
                {
                    return;
                }

                rtmpEnabled = value;
                if (rtmpEnabled)
                {
                    rtmpServer.Start();
                }
                else
                {
                    rtmpServer.Stop();
                }
            }
        }

        private InternetProbe internetProbe;

        /// <summary>
        /// Only the timers, the probe and the endpoint id list exist after construction; every
        /// other service is created in Initialize.
        /// </summary>
        public MediaProxyController()
        {
            EndpointIds = new List<Guid>();
            this.statusTimer = new Timer(Status);
            this.heartbeatTimer = new Timer(Monitor);
            this.internetProbe = new InternetProbe();
        }

        public void Initialize()
        {
            localConfigManager = LocalConfigManager.Instance;
            // The global config path is built from the host storage directory, so ServerHostView
            // must already be assigned here.
            localConfigManager.PathToGlobalConfig = Path.Combine(ServerHostView.StorageDirectory,"config.xml");
            localConfigManager.Logger = Logger.GetLogger(localConfigManager);
            localConfigManager.LoadConfig();
            stationList = new Stations();
            cuepointProcessor = new CuePointProcessor
            {
                Stations = stationList
            };
            // The provisioning file sits beside the assembly. The same path is given to
            // configUpdater as DownloadPath and to ServerConfigManager, which is how the two share
            // that file.
            string provisioningConfigFilePath = Path.Combine(AssemblyHelper.GetBaseDirectory(), "MediaProxy.xml");
            this.configUpdater = new FileUpdater
            {
                DownloadPath = provisioningConfigFilePath,
                PollingPeriod = TimeSpan.FromSeconds(30)
            };
            this.provisioningConfig = new ServerConfigManager(provisioningConfigFilePath, this, cuepointProcessor, localConfigManager);
            // All ports come from the local config loaded just above. The cue listener and the
            // status server are both given ServiceHttpPort.
            streamerServer = new StreamServer(localConfigManager.CurrentConfig.ServiceTcpPort, stationList, cuepointProcessor);
            rtmpServer = new RtmpServer(localConfigManager.CurrentConfig.RtmpTcpPort, stationList);
            alredorCueListener = new AlredorCueListener(localConfigManager.CurrentConfig.ServiceHttpPort, cuepointProcessor);
            statusServer = new StatusServer(localConfigManager.CurrentConfig.ServiceHttpPort, stationList);
            stationService = new StationService(stationList, localConfigManager);
            this.internetProbe.Logger = Logger.GetLogger(this.internetProbe);
            this.internetProbe.PublicServers = localConfigManager.CurrentConfig.GetPublicHttpServers();
        }

        public void Start()
        {
            // Subscribed here and removed in Stop, so WCF client errors are logged only while the
            // proxy is running.
            ErrorHandlerHelper.OnError += OnError;

            stationList.Logger = Logger.GetLogger(stationList);
            this.stationList.StationAdded += this.OnStationsStateChanged;
            this.stationList.StationModified += this.OnStationsStateChanged;
            this.stationList.StationRemoved += this.OnStationsStateChanged;
            ServerHostView.StationsChanged += this.OnStationsChanged;
            // StopTimeout is stored in milliseconds in the config. The same timeout is handed to
            // all four servers below.
            var stopTimeout = TimeSpan.FromMilliseconds(localConfigManager.CurrentConfig.StopTimeout);
            cuepointProcessor.Logger = Logger.GetLogger(cuepointProcessor);
            configUpdater.Logger = Logger.GetLogger(configUpdater);
            // The URL carries a token built from the host's current stations, so it is built here
            // and rebuilt on every host StationsChanged event.
            configUpdater.Url = GetConfigurationUrl();
            configUpdater.Start();
            provisioningConfig.Logger = Logger.GetLogger(provisioningConfig);
            provisioningConfig.InternetProbe = internetProbe;
            provisioningConfig.ProfanityMediaLocalPath = ServerHostView.StorageDirectory + @"\Media\Profanity\";
            provisioningConfig.ProfanityMediaRemoteUrl = ServerHostView.GetServiceEndpoint("profanity-media");
            // The provisioning file left by the last run is applied within Start, and an rtmp mount
            // in it starts the RTMP server, so that server is set up first.
            rtmpServer.Logger = Logger.GetLogger(rtmpServer);
            rtmpServer.StopTimeout = stopTimeout;
            provisioningConfig.Start();
            streamerServer.Logger = Logger.GetLogger(streamerServer);
            streamerServer.StopTimeout = stopTimeout;
            streamerServer.Start();
            alredorCueListener.Logger = Logger.GetLogger(alredorCueListener);
            alredorCueListener.StopTimeout = stopTimeout;
            alredorCueListener.Start();
            statusServer.Logger = Logger.GetLogger(statusServer);
            statusServer.StopTimeout = stopTimeout;
            statusServer.Start();
            stationService.AddEndpointIds(EndpointIds);
            stationService.StartServiceHost();
            var port = localConfigManager.CurrentConfig.ServiceHttpPort;
            ServerHostView.SaveSetting("statusService", "http://localhost:" + port + "/status/");
            ServerHostView.SaveSetting("stwcueService", "http://localhost:" + port + "/stwcue/metadata/");
            // The same value is used for due time and period, so Status first runs one
            // StatusLogInterval after Start and then repeats at that interval.
            statusTimer.Change(localConfigManager.CurrentConfig.StatusLogInterval, localConfigManager.CurrentConfig.StatusLogInterval);
            // The flag is set and the one-shot heartbeat armed together under the lock, so a
            // concurrent Stop sees either both or neither.
            lock (heartbeatLock)
            {
                heartbeatActive = true;
                heartbeatTimer.Change(localConfigManager.CurrentConfig.HeartbeatInterval,Timeout.Infinite);
            }
        }

        private Uri GetConfigurationUrl()
        {
            // Appends the station logins token, fixed version strings and the host id to the
            // host's mediaproxy endpoint as query parameters. InvariantCulture keeps the
            // formatting independent of the machine locale.
            var url = ServerHostView.GetServiceEndpoint("mediaproxy");
            var logins = AuthUtils.GetUrlAuthToken(ServerHostView.GetStations());
            var hostGuid = ServerHostView.HostId;
            return new Uri(string.Format(CultureInfo.InvariantCulture, "{0}?logins={1}&mpversion={2}&version={3}&guid={4}", url, logins, "4.4.12", "1.3", hostGuid));
        }

        private void OnStationsChanged(object sender, EventArgs e)
        {
            // The host's station set has changed, so the updater is pointed at a URL with the new
            // logins and asked to update immediately instead of waiting for its 30-second polling
            // period.
            configUpdater.Url = GetConfigurationUrl();
            configUpdater.Update();
        }

        private void OnStationsStateChanged(Station station)
        {
            // The station argument is ignored; every add, modify or remove recounts all stations.
            ComputeMountsStateAndRaiseEvent();
        }

        private void ComputeMountsStateAndRaiseEvent()
        {
            // Only enabled stations count. An enabled station whose UpdateTime is still
            // DateTime.MinValue is treated as not yet configured: its mounts are skipped and the
            // total becomes -1. Example: station A is enabled with 3 mounts, 2 of them enabled and
            // up, and station B is enabled but never updated; the result is 2 streaming with a
            // total of -1.
            var numberOfStreamingMounts = 0;
            var totalNumberOfMounts = 0;
            var configurationReady = true;
            foreach (Station station in stationList)
            {
                if (station.Enabled)
                {
                    if (station.UpdateTime == DateTime.MinValue)
                    {
                        configurationReady = false;
                        continue;
                    }

                    foreach (MountPoint mp in station.MountPointList)
                    {
                        if (mp.Enabled && mp.IsUp)
                        {
                            numberOfStreamingMounts++;
                        }

                        totalNumberOfMounts++;
                    }
                }
            }
            if (!configurationReady)
            {
                totalNumberOfMounts = -1;
            }
            lock (mountsStateUpdateLock)
            {
                // The event is raised only when either count differs from the last pair raised.
                // Handlers run while the lock is held and the stored pair is updated after them,
                // so a handler that throws leaves the old pair and the next call raises again.
                if (currentNumberOfStreamingMounts != numberOfStreamingMounts || currentTotalNumberOfMounts != totalNumberOfMounts)
                {
                    MountsStateHasChanged?.Invoke(this, new MountsStateEventArgs(numberOfStreamingMounts, totalNumberOfMounts));
                    currentNumberOfStreamingMounts = numberOfStreamingMounts;
                    currentTotalNumberOfMounts = totalNumberOfMounts;
                }
            }
        }

        public void Stop()
        {
            this.stationList.StationAdded -= this.OnStationsStateChanged;
            this.stationList.StationModified -= this.OnStationsStateChanged;
            this.stationList.StationRemoved -= this.OnStationsStateChanged;
            // Clearing the flag under the lock stops a Monitor call that is already running from
            // rearming the timer after Stop returns.
            lock (heartbeatLock)
            {
                heartbeatActive = false;
                heartbeatTimer.Change(Timeout.Infinite,Timeout.Infinite);
            }
            statusTimer.Change(Timeout.Infinite, Timeout.Infinite);
            stationService.Stop();
            provisioningConfig.Stop();
            configUpdater.Dispose();
            streamerServer.Stop();
            rtmpServer.Stop();
            alredorCueListener.Stop();
            statusServer.Stop();

            // Stations are stopped and disposed only after the servers and the station service
            // that use the station list have been stopped.
            foreach (Station station in stationList)
            {
                station.Stop();
                station.Dispose();
            }
            ErrorHandlerHelper.OnError -= OnError;
            ServerHostView.StationsChanged -= this.OnStationsChanged;
        }

        private void OnError(object sender, SolbeVex.Common.Events.EventArgs<Exception> e)
        {
            Logger.LogMessage("WCF Client Error occurred: {0}", LogMessageType.ERROR, e.EventData, e.EventData.Message);
        }

        private void Status(object o)
        {
            // This is the statusTimer callback and runs on a thread-pool thread. It writes one
            // debug QoS line per mount of every station, whether the station is enabled or not.
            foreach (Station station in stationList)
            {
                foreach (MountPoint mount in station.MountPointList)
                {
                    Logger.LogMessage("QoS: {0} Status - {1} [{2} | {3}] [{4} | {5}] [{6} | {7}]", LogMessageType.Debug,
                        mount.Name,
                        mount.GetStatus(),
                        mount.Processor.PacketsRead,
                        SolbeVex.Common.Utilities.FormatSize(mount.Processor.BytesRead, 3),
                        mount.Throttle.InternalTime,
                        mount.Throttle.MediaDriftTime,
                        mount.Router.HeartBeat,
                        SolbeVex.Common.Utilities.FormatSize(mount.Router.BytesSent, 3));
                }
            }
        }

        private void Monitor(object o)
        {
            // A stream server or cue listener found not running is restarted, and the status
            // becomes NeedsAttention. Otherwise, any running station that is not updating and
            // fails HealthCheck gives HasProblems; if neither happens, the status is Healthy.
            try
            {
                bool serverAttention = false;
                bool stationAttention = false;
                if (!streamerServer.IsRunning)
                {
                    streamerServer.Start();
                    serverAttention = true;
                }

                if (!alredorCueListener.IsRunning)
                {
                    alredorCueListener.Start();
                    serverAttention = true;
                }

                foreach (Station station in stationList)
                {
                    if (station.IsRunning && !station.IsUpdating)
                    {
                        stationAttention |= !station.HealthCheck();
                    }
                }

                // A restarted server outranks station problems: a restart together with a failing
                // station still reports NeedsAttention.
                AddInStatus status = serverAttention ? AddInStatus.NeedsAttention : stationAttention ? AddInStatus.HasProblems : AddInStatus.Healthy;
                Heartbeat?.Invoke(this, new AddInStatusEventArgs(status));
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the rearm below still runs and the
                // heartbeat continues after a failed check.
                Logger.LogMessage("An exception occured getting the MediaProxy heartbeat", LogMessageType.ERROR, ex);
            }

            lock (heartbeatLock)
            {
                if (heartbeatActive)
                {
                    // The timer is rearmed only while heartbeatActive is set. The next check
                    // starts one HeartbeatInterval after this one ends, and that interval is read
                    // again from the current config each time.
                    heartbeatTimer.Change(localConfigManager.CurrentConfig.HeartbeatInterval,Timeout.Infinite);
                }
            }
        }
    }
}
