/*
 * Wires up and runs the media encoder core. The constructor builds one Stations list and shares it
 * with provisioning, the QoS engine and the WCF services manager, and gives one local config to
 * the audio and video capture managers. Start must run after Logger, ServerHostView, EndpointId
 * and StationManagerSettings are set. It initializes the local config and the device managers,
 * starts the WCF services, then starts config polling, provisioning and status monitoring. Device
 * add/remove events and per-track device changes from WCF clients both end in UpdateMountDevices,
 * which picks each mount's audio and video device under one lock, and Stop tears the pieces down.
 */
namespace SolbeVex.MediaEncoder
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.ServiceModel;
    using System.Threading;

    using StationManagerCommonLibs.NotificationServices;
    using StationManagerCommonLibs.Services;

    using SolbeVex.Common;
    using SolbeVex.Common.Events;
    using SolbeVex.Common.IOC;
    using SolbeVex.Common.Logging;
    using SolbeVex.Common.Logging.Logger;
    using SolbeVex.Common.Network;
    using SolbeVex.Common.Wcf.Helpers;
    using SolbeVex.Common.Wcf.Proxies;
    using SolbeVex.Common.Wcf.Services.ServiceFinder;
    using SolbeVex.Component.Server.AddIn.AddInViews.V2000;
    using SolbeVex.MediaEncoder.Config.Local;
    using SolbeVex.MediaEncoder.Config.Local.Audio;
    using SolbeVex.MediaEncoder.Config.Local.Video;
    using SolbeVex.MediaEncoder.Config.Provisioning;
    using SolbeVex.MediaEncoder.Core;
    using SolbeVex.MediaEncoder.WCF;
    using SolbeVex.Server.AddInBase;

    using MediaCore.Devices;
    using MediaCore.Devices.Audio;
    using MediaCore.Devices.Events;
    using MediaCore.Devices.Video;

    #pragma warning disable 612
    public class MediaEncoderController
    {
        #region Consts

        /// <summary>
        /// Debounce delay: each device add or remove restarts the one-shot update timer with this
        /// delay, so a burst of events within one second causes only one rebind pass.
        /// </summary>
        private static readonly TimeSpan QUICK_DELAY = TimeSpan.FromSeconds(1);

        #endregion

        #region Vars

        /// <summary>
        /// Backing field for Logger; it is null until the Logger setter runs, and Start, the device
        /// callbacks and OnError all log through it.
        /// </summary>
        private ILogger logger;

        private readonly IDeviceManager<IAudioCaptureDevice> audioCaptureManager;
        private readonly IDeviceManager<IVideoCaptureDevice> videoCaptureManager;

        /// <summary>
        /// Holds the saved device ids and the volume settings per station and mount; it goes to
        /// both capture managers here, and Start gives it to the services manager and the mount
        /// point factory.
        /// </summary>
        private readonly ILocalConfig localConfig;

        /// <summary>
        /// Created without a due time, so it stays idle until OnDevicesChanged arms it.
        /// </summary>
        private readonly Timer updateDevicesTimer;

        /// <summary>
        /// Serializes UpdateMountDevices, which is reached from the timer's thread-pool thread,
        /// from WCF device-change handlers and from StationList.MountAdded, so two callers never
        /// assign a mount's devices at the same time.
        /// </summary>
        private readonly object syncRoot = new object();

        #endregion

        #region Constructors

        public MediaEncoderController()
        {
            updateDevicesTimer = new Timer(OnUpdateDevicesTimeout);

            // The updater's DownloadPath and ProvisioningConfig.Init both get this same path in
            // the assembly's base directory, so both work on one file.
            string downloadPath = Path.Combine(AssemblyHelper.GetBaseDirectory(), "MediaEncoder.xml");

            // This one instance is shared by provisioning, the QoS engine and the WCF services
            // manager, so all of them see the same Station objects.
            StationList = new Stations();

            // Polls every 30 seconds once started; its Url is set in Start because it needs the
            // host's endpoint and station logins.
            ConfigUpdater = new FileUpdater
                            {
                                DownloadPath = downloadPath,
                                PollingPeriod = TimeSpan.FromSeconds(30),
                            };

            ProvisioningConfig = new ProvisioningConfig
                                 {
                                     Stations = StationList,
                                     MountPointFactory = new MountPointFactory(),
                                 };
            // Runs before any logger exists; ProvisioningConfig.Logger is assigned later by the
            // Logger setter and again in Start.
            ProvisioningConfig.Init(downloadPath);

            // Only constructed here; Start gives it a path under the host's storage directory and
            // initializes it.
            localConfig = new LocalConfig();

            StatusMonitor = new QosEngine
                            {
                                StationList = StationList,
                            };

            // Both capture managers get the same localConfig, and their Initialize calls wait
            // until Start, after localConfig itself is initialized.
            audioCaptureManager = new AudioCaptureDeviceManager
            {
                Config = localConfig,
            };
            videoCaptureManager = new VideoCaptureDeviceManager
            {
                Config = localConfig,
            };

            // ServicesManager has a public setter, so Start and Stop use whatever instance is set
            // when they run.
            ServicesManager = new WcfServicesManager
            {
                Stations = StationList,
                AudioCaptureDeviceManager = audioCaptureManager,
                VideoCaptureDeviceManager = videoCaptureManager,
                // Hosts the AudioPlaybackDeviceService that the Media Encoder UI listens for.
                AudioPlaybackDeviceManager = new AudioPlaybackDeviceManager(),
                ServiceFinder = new WcfServiceFinder(),
            };
        }

        #endregion

        public ILogger Logger
        {
            get
            {
                return logger;
            }
            // The setter writes into the given logger's context and at once hands a child logger
            // to ProvisioningConfig, so a null value throws here; it must be set before Start,
            // which logs through it.
            set
            {
                logger = value;
                logger.Context["Component"] = AssemblyHelper.GetAssemblyProduct();
                ProvisioningConfig.Logger = logger.GetLogger(ProvisioningConfig);
            }
        }

        public IStationManagerSettings StationManagerSettings { get; set; }

        public Guid EndpointId { get; set; }

        public ServerHostView ServerHostView { get; set; }

        public MediaEncoderServerAddIn ServerAddIn { get; set; }

        public Stations StationList { get; private set; }

        public FileUpdater ConfigUpdater { get; private set; }

        public ProvisioningConfig ProvisioningConfig { get; private set; }

        public QosEngine StatusMonitor { get; private set; }

        public NotificationDispatcher NotificationDispatcher { get; private set; }

        public WcfServicesManager ServicesManager { get; set; }

        /// <summary>
        /// Order matters here. The notification dispatcher is created before the mount point
        /// factory receives it, and localConfig is initialized before the device managers and
        /// services that get it. The station and host handlers are attached before the config
        /// updater and provisioning start, so stations and mounts added after that reach
        /// OnStationAdded and UpdateMountDevices.
        /// </summary>
        public void Start()
        {
            ErrorHandlerHelper.OnError += OnError;

            CreateNotificationService();

            localConfig.Logger = Logger.GetLogger(localConfig);
            // The local settings file lives in the host's storage directory, unlike the
            // provisioning XML next to the assembly.
            localConfig.Path = Path.Combine(ServerHostView.StorageDirectory, "MediaEncoderConfig.xml");
            localConfig.Initialize();

            audioCaptureManager.Logger = Logger.GetLogger(audioCaptureManager);
            // Additions and removals only arm the debounce timer; the rebind itself happens in
            // OnUpdateDevicesTimeout.
            audioCaptureManager.DeviceAdded += OnDevicesChanged;
            audioCaptureManager.DeviceRemoved += OnDevicesChanged;

            videoCaptureManager.Logger = Logger.GetLogger(videoCaptureManager);
            videoCaptureManager.DeviceAdded += OnDevicesChanged;
            videoCaptureManager.DeviceRemoved += OnDevicesChanged;

            // Initialized only after their handlers are attached, so any add or remove raised from
            // here on reaches OnDevicesChanged.
            audioCaptureManager.Initialize();
            videoCaptureManager.Initialize();
            ServicesManager.AudioPlaybackDeviceManager.Initialize();

            ServicesManager.Logger = Logger.GetLogger(ServicesManager);
            ServicesManager.AudioDeviceChanged += OnAudioDeviceChanged;
            ServicesManager.VideoDeviceChanged += OnVideoDeviceChanged;
            ServicesManager.DefaultAudioDeviceChanged += OnDefaultAudioDeviceChanged;

            // This is the same endpoint id the add-in gives its logging service and its client
            // add-in registration.
            ServicesManager.AddEnpointId(EndpointId);
            ServicesManager.LocalConfig = localConfig;
            ServicesManager.Start();

            StationList.Logger = Logger.GetLogger(StationList);
            StationList.StationAdded += OnStationAdded;
            // A newly added mount gets its devices right away instead of waiting for a device
            // event.
            StationList.MountAdded += ((station, mount) => UpdateMountDevices(station, mount));

            // When the host's station set changes, the config URL is rebuilt with new login tokens
            // and an update is requested.
            ServerHostView.StationsChanged += OnStationsChanged;

            ConfigUpdater.Url = GetConfigurationUrl();
            ConfigUpdater.Logger = logger.GetLogger(ConfigUpdater);
            ConfigUpdater.Start();

            // The factory gets its dependencies before ProvisioningConfig.Start, so mount points
            // it creates after that have the settings, the notification dispatcher and
            // localConfig.
            ProvisioningConfig.MountPointFactory.StationManagerSettings = StationManagerSettings;
            ProvisioningConfig.MountPointFactory.NotificationDispatcher = NotificationDispatcher;
            ProvisioningConfig.MountPointFactory.LocalConfig = localConfig;

            ProvisioningConfig.Logger = Logger.GetLogger(ProvisioningConfig);
            ProvisioningConfig.Start();

            StatusMonitor.Logger = Logger.GetLogger(StatusMonitor);
            StatusMonitor.Start();
        }

        /// <summary>
        /// A 1 s due time with an infinite period (-1 ms) makes the timer fire once, and each new
        /// event before then restarts the countdown: events at 0, 0.4 and 0.8 s give one update at
        /// about 1.8 s.
        /// </summary>
        private void OnDevicesChanged(object sender, EventArgs e)
        {
            updateDevicesTimer.Change(QUICK_DELAY, TimeSpan.FromMilliseconds(-1));
        }

        /// <summary>
        /// Runs on a thread-pool thread and rebinds the devices of every mount of every station;
        /// the lock is taken per mount inside UpdateMountDevices, not around the whole loop.
        /// </summary>
        private void OnUpdateDevicesTimeout(object state)
        {
            Logger.LogMessage("Devices changed. Updating devices for all mounts.");
            foreach (Station station in StationList)
            {
                foreach (MountPoint mount in station.MountPointList)
                {
                    UpdateMountDevices(station, mount);
                }
            }
        }

        /// <summary>
        /// Audio tries the mount's saved id, then the station's default audio id, then the
        /// manager's default device. Video has no station-level default, so it goes from the
        /// mount's saved id straight to the manager default.
        /// </summary>
        private void UpdateMountDevices(Station station, MountPoint mount)
        {
            Logger.LogMessage("Updating devices for station:{0} mount:{1}", station.Name, mount.Name);
            lock (syncRoot)
            {
                string defaultAudioDeviceId = localConfig.GetDefaultAudioDeviceId(station.Name);
                string mountAudioDeviceId = localConfig.GetMountAudioDeviceId(station.Name, mount.Name);
                mount.AudioDevice = GetDeviceFromDeviceManager(audioCaptureManager, mountAudioDeviceId, defaultAudioDeviceId);

                string mountVideoDeviceId = localConfig.GetMountVideoDeviceId(station.Name, mount.Name);
                mount.VideoDevice = GetDeviceFromDeviceManager<IVideoCaptureDevice>(videoCaptureManager, mountVideoDeviceId, null);
            }
        }

        /// <summary>
        /// Returns the first device found in three tries: mountDeviceId, then defaultDeviceId, then
        /// GetDefaultDevice. Each id is skipped when null and logs a warning when the lookup
        /// returns null. Example: mount id "A" is unplugged and default id "B" is present, so
        /// GetDevice("A") gives null, a warning is logged, and GetDevice("B") is returned.
        /// </summary>
        private T GetDeviceFromDeviceManager<T>(IDeviceManager<T> deviceManager, string mountDeviceId, string defaultDeviceId)
            where T : class, IDevice
        {
            T device;
            if (mountDeviceId != null)
            {
                Logger.LogMessage("Getting {0} device with id:{1}.", typeof(T).Name, mountDeviceId);
                device = deviceManager.GetDevice(mountDeviceId);
                if (device != null)
                {
                    return device;
                }

                Logger.LogMessage("Cannot get {0} device with id:{1}", LogMessageType.Warning, typeof(T).Name, mountDeviceId);
            }

            if (defaultDeviceId != null)
            {
                Logger.LogMessage("Getting {0} device with default id:{1}.", typeof(T).Name, defaultDeviceId);
                device = deviceManager.GetDevice(defaultDeviceId);
                if (device != null)
                {
                    return device;
                }

                Logger.LogMessage("Cannot get {0} device with default id:{1}", LogMessageType.Warning, typeof(T).Name, defaultDeviceId);
            }

            Logger.LogMessage("Getting default {0} device.", typeof(T).Name);
            return deviceManager.GetDefaultDevice();
        }

        /// <summary>
        /// Copies the new station's saved default audio device id and its volume normalization
        /// settings from localConfig onto the station.
        /// </summary>
        private void OnStationAdded(Station station)
        {
            station.DefaultAudioDevice = localConfig.GetDefaultAudioDeviceId(station.Name);
            station.VolumeNormalizationSettings = localConfig.GetVolumeNormalizationSettings(station.Name);
        }

        /// <summary>
        /// Only saves the new station default and does not rebind mounts, so existing mounts keep
        /// their current audio device until UpdateMountDevices next runs for them.
        /// </summary>
        private void OnDefaultAudioDeviceChanged(object sender, DefaultAudioDeviceEventArgs e)
        {
            localConfig.SetDefaultAudioDeviceId(e.StationId, e.DeviceId);
        }

        /// <summary>
        /// Shared path for audio and video track changes. TProvConfig selects which provisioned
        /// track type matches, and TLocalConfig selects which local track record is written. Only
        /// tracks of that type whose numbers are in trackIds are saved: for tracks [audio 1, video
        /// 2, audio 3] and trackIds [1, 2] on the audio path, only track 1 is saved. An unknown
        /// station, an unknown mount or no matching track logs an error and changes nothing;
        /// otherwise the mount is rebound once after all ids are saved.
        /// </summary>
        private void OnDeviceChanged<TProvConfig, TLocalConfig>(string stationId, string mountId, List<int> trackIds, string deviceId)
            where TLocalConfig : TrackLocalConfig, new()
        {
            Station station = StationList.Find(stationId);
            if (station == null || station.MountPointList == null)
            {
                Logger.LogMessage("Cannot find station {0}", LogMessageType.Error, stationId);
                return;
            }

            MountPoint mount = station.MountPointList.Find(mountId);
            if (mount == null || mount.Tracks == null)
            {
                Logger.LogMessage("Cannot find mount {0}", LogMessageType.Error, mountId);
                return;
            }

            var tracks = mount.Tracks.Where(t => t is TProvConfig && trackIds.Contains(t.TrackNumber)).ToList();
            if (tracks.Count == 0)
            {
                Logger.LogMessage("Cannot find tracks in mount {0}", LogMessageType.Error, mountId);
                return;
            }

            foreach (TrackConfig track in tracks)
            {
                localConfig.SetDeviceId<TLocalConfig>(stationId, mountId, track.TrackNumber, deviceId);
            }
                
            UpdateMountDevices(station, mount);
        }

        private void OnAudioDeviceChanged(object sender, TrackDeviceEventArgs e)
        {
            OnDeviceChanged<AudioTrackConfig, AudioTrackLocalConfig>(e.StationId, e.MountId, e.TrackIds, e.DeviceId);
        }

        private void OnVideoDeviceChanged(object sender, TrackDeviceEventArgs e)
        {
            OnDeviceChanged<VideoTrackConfig, VideoTrackLocalConfig>(e.StationId, e.MountId, e.TrackIds, e.DeviceId);
        }

        /// <summary>
        /// Reverses Start: components are stopped before the capture device managers are disposed,
        /// and the event handlers are detached.
        /// </summary>
        public void Stop()
        {
            ServicesManager.Stop();
            ProvisioningConfig.Stop();
            ConfigUpdater.Dispose();
            StatusMonitor.Stop();

            foreach (Station station in StationList)
            {
                station.Stop();
                station.Dispose();
            }

            audioCaptureManager.DeviceAdded -= OnDevicesChanged;
            audioCaptureManager.DeviceRemoved -= OnDevicesChanged;

            videoCaptureManager.DeviceAdded -= OnDevicesChanged;
            videoCaptureManager.DeviceRemoved -= OnDevicesChanged;

            audioCaptureManager.Dispose();
            videoCaptureManager.Dispose();
            ServicesManager.AudioPlaybackDeviceManager.Dispose();

            ServicesManager.AudioDeviceChanged -= OnAudioDeviceChanged;
            ServicesManager.VideoDeviceChanged -= OnVideoDeviceChanged;
            ServicesManager.DefaultAudioDeviceChanged -= OnDefaultAudioDeviceChanged;

            ServerHostView.StationsChanged -= OnStationsChanged;
        }

        /// <summary>
        ///     Gets the configuration URL.
        /// </summary>
        /// <returns>
        ///     The configuration URL.
        /// </returns>
        private Uri GetConfigurationUrl()
        {
            string baseUrl = ServerHostView.GetServiceEndpoint("mediaencoder");

            string authTokens = AuthUtils.GetUrlAuthToken(ServerHostView.GetStations());
            const string version = "2.1";
            Guid guid = ServerHostView.HostId;

            // Produces <mediaencoder endpoint>?logins=<tokens from the host's
            // stations>&version=2.1&guid=<host id>. InvariantCulture keeps the formatting
            // independent of culture, and the Guid prints in its default hyphenated form.
            return new Uri(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "{0}?logins={1}&version={2}&guid={3}",
                    baseUrl,
                    authTokens,
                    version,
                    guid));
        }

        private void CreateNotificationService()
        {
            // Plain HTTP binding for notification calls; under StreamedRequest, requests are
            // streamed while replies are buffered.
            var wcfBinding = new BasicHttpBinding
                             {
                                 OpenTimeout = TimeSpan.FromMinutes(1),
                                 CloseTimeout = TimeSpan.FromMinutes(1),
                                 ReceiveTimeout = TimeSpan.FromMinutes(1),
                                 // The longest that Mono's HTTP channel takes (it hands it on as int
                                 // milliseconds); TimeSpan.MaxValue fails every send there.
                                 SendTimeout = TimeSpan.FromMilliseconds(int.MaxValue),
                                 AllowCookies = false,
                                 BypassProxyOnLocal = false,
                                 HostNameComparisonMode = HostNameComparisonMode.StrongWildcard,
                                 MessageEncoding = WSMessageEncoding.Text,
                                 TextEncoding = System.Text.Encoding.UTF8,
                                 TransferMode = TransferMode.StreamedRequest,
                                 UseDefaultWebProxy = true
                             };

            // Binding and endpoint are delegates, so the endpoint is looked up from the host each
            // time the factory invokes it instead of being fixed now, and every call shares the
            // one binding object.
            var factory = new WcfProxyFactory<NotificationServiceChannel>
                          {
                              Binding = () => wcfBinding,
                              Endpoint = () => new Uri(ServerHostView.GetServiceEndpoint("notification"))
                          };

            // Start hands this dispatcher to the mount point factory, which is why
            // CreateNotificationService runs first.
            NotificationDispatcher = new NotificationDispatcher
                                     {
                                         NotificationService = factory,
                                         HostId = ServerHostView.HostId
                                     };
        }

        /// <summary>
        /// Station changes alter the login tokens in the URL, so the URL is rebuilt and Update is
        /// called right away instead of waiting for the 30 s polling.
        /// </summary>
        private void OnStationsChanged(object sender, EventArgs e)
        {
            ConfigUpdater.Url = GetConfigurationUrl();
            ConfigUpdater.Update();
        }

        /// <summary>
        /// The exception is passed both as the entry's exception and as the {0} argument.
        /// </summary>
        private void OnError(object sender, EventArgs<Exception> e)
        {
            Logger.LogMessage("Error occurred: {0}", LogMessageType.Error, e.EventData, e.EventData.Message);
        }
    }
    #pragma warning restore 612
}
