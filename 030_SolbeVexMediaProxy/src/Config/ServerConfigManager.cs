/*
 * Keeps the running stations and mount points in step with a provisioning XML file.
 * ConfigFileWatcher delivers each new file as an XmlReader to OnConfigReceived. The config is then
 * deserialized and validated as a whole, then has invalid stations and mounts dropped, and is
 * finally applied. Applying compares the new config with the last one applied and adds, updates or
 * removes Station objects in the controller's shared Stations list, and MountPoint objects inside
 * each station. Ports, timeouts, dump flags and per-station buffer overrides come from
 * LocalConfigManager.CurrentConfig. Logger must be set before Start, because Start and every later
 * step write through it.
 */
namespace SolbeVex.MediaProxy.Config
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Web;
    using System.Xml;
    using System.Xml.Serialization;

    using SolbeVex.Common;
    using SolbeVex.Common.Logging;
    using SolbeVex.Common.Logging.Logger;
    using SolbeVex.MediaProxy.Config.Provisioning;
    using SolbeVex.MediaProxy.Core;
    using SolbeVex.MediaProxy.Format;
    using SolbeVex.MediaProxy.Processors;

    public class ServerConfigManager
    {
        private readonly ConfigFileWatcher fileWatcher;

        /// <summary>
        /// The last config that was applied. Each new config is compared against it. It starts as a
        /// freshly constructed MediaProxyConfig and is replaced only after a new config has been
        /// applied.
        /// </summary>
        private MediaProxyConfig runningConfig;

        private MediaProxyController mpController;

        /// <summary>
        /// This is the controller's own Stations object, so stations added or removed here change
        /// what the controller holds.
        /// </summary>
        private Stations stations;

        private CuePointProcessor cuePointProcessor;

        private LocalConfigManager localConfigManager;

        /// <summary>
        /// A null or empty path throws ArgumentNullException. mediaProxyController is dereferenced
        /// right away, so it must not be null. The handler is hooked up before the path is set, so
        /// no delivered config is missed.
        /// </summary>
        public ServerConfigManager(string pathToConfigurationFile, MediaProxyController mediaProxyController,
            CuePointProcessor cuePointProcessor, LocalConfigManager localConfigManager)
        {
            if (string.IsNullOrEmpty(pathToConfigurationFile))
            {
                throw new ArgumentNullException("pathToConfigurationFile");
            }

            this.runningConfig = new MediaProxyConfig();
            this.fileWatcher = new ConfigFileWatcher();
            this.fileWatcher.OnConfigReceived += this.OnConfigReceived;
            this.fileWatcher.Path = pathToConfigurationFile;
            this.mpController = mediaProxyController;
            this.stations = this.mpController.Stations;
            this.cuePointProcessor = cuePointProcessor;
            this.localConfigManager = localConfigManager;
        }

        public ILogger Logger { get; set; }

        public Streamers.InternetProbe InternetProbe { get; set; }

        public string ProfanityMediaLocalPath { get; set; }

        public string ProfanityMediaRemoteUrl { get; set; }

        /// <summary>
        /// Logger is dereferenced here, so it must be assigned before Start is called.
        /// </summary>
        public void Start()
        {
            this.fileWatcher.Logger = this.Logger.GetLogger();
            this.fileWatcher.Start();
        }

        public void Stop()
        {
            this.fileWatcher.Stop();
        }

        /// <summary>
        /// A null result from validation means Validate threw, and that error has already been
        /// logged. Errors reported by validation are logged together with the config XML. In both
        /// cases the config is dropped and runningConfig stays as it was. Coercion runs only after
        /// the whole config has passed validation.
        /// </summary>
        private void OnConfigReceived(XmlReader configXml)
        {
            var config = this.DeserializeConfig(configXml);

            var errors = this.ValidateConfig(config);

            if (errors == null)
            {
                return;
            }

            if (errors.HasError)
            {
                this.Logger.LogMessage("Invalid config.", LogMessageType.Error, errors.ToString());
                this.Logger.LogMessage(config.ToXmlString(), LogMessageType.Debug);
                return;
            }

            this.CoerceConfig(config);
            this.ApplyNewConfig(config);
        }

        /// <summary>
        /// An exception thrown inside Validate is logged and null is returned, so the config is
        /// rejected like any other invalid config.
        /// </summary>
        private ErrorCollector ValidateConfig(MediaProxyConfig config)
        {
            var errors = new ErrorCollector(string.Empty);

            try
            {
                config.Validate(errors);
            }
            catch (Exception ex)
            {
                this.Logger.LogMessage("Unexpected error while validating config.", LogMessageType.Error, ex);
                this.Logger.LogMessage(config.ToXmlString(), LogMessageType.Debug);
                return null;
            }

            return errors;
        }

        /// <summary>
        /// On a parse error the message is logged and the new, empty MediaProxyConfig is returned.
        /// That object then goes through validation like any other config. The finally block closes
        /// the reader on success and on failure.
        /// </summary>
        private MediaProxyConfig DeserializeConfig(XmlReader configXml)
        {
            var config = new MediaProxyConfig();
            var xmlSerializer = new XmlSerializer(typeof(MediaProxyConfig));

            try
            {
                config = (MediaProxyConfig)xmlSerializer.Deserialize(configXml);
            }
            catch (Exception ex)
            {
                this.Logger.LogMessage("Error parsing config - {0}", LogMessageType.Error, ex.GetExceptionMessage());
            }
            finally
            {
                configXml.Close();
            }

            return config;
        }

        /// <summary>
        /// Stations and mounts that fail their own validation are dropped one by one, so a single
        /// bad station does not block the rest. Mounts are checked only for the stations that
        /// survive.
        /// </summary>
        private void CoerceConfig(MediaProxyConfig config)
        {
            config.CoerceValues();

            config.Stations = this.Validate(config.Stations, "Station");

            foreach (var station in config.Stations)
            {
                station.Mounts = this.Validate(station.Mounts, "Mount");
            }
        }

        /// <summary>
        /// Returns without any change when the new config is == to the running one. The RTMP flag
        /// is set before the station changes. runningConfig is swapped only after
        /// CheckStationChanges returns, so if that call throws, the old baseline is kept.
        /// </summary>
        private void ApplyNewConfig(MediaProxyConfig newConfig)
        {
            if (this.runningConfig == newConfig)
            {
                return;
            }

            this.mpController.RtmpEnabled = this.IsRtmpEnabled(newConfig);

            this.CheckStationChanges(newConfig, this.runningConfig);

            this.runningConfig = newConfig;
        }

        private bool IsEncoderRtmp(MountConfig mountConfig)
        {
            // The match is exact and case-sensitive on "rtmp". A null mount gives false.
            return mountConfig?.EncoderType == "rtmp";
        }

        private bool IsRtmpEnabled(MediaProxyConfig newConfig)
        {
            // This is true only if some station has at least one mount that is enabled and uses
            // the rtmp encoder type. For example, one enabled rtmp mount among ten icecast mounts
            // gives true, while a disabled rtmp mount alone gives false. A null config, null
            // station lists or null mount lists give false.
            return newConfig?.Stations?.Any(s => s?.Mounts?.Any(m => m?.Enable == true && this.IsEncoderRtmp(m)) == true) == true;
        }

        /// <summary>
        /// Each item gets its own ErrorCollector with a prefix of its kind and name. Invalid items
        /// are logged and left out, and valid ones keep their order. configs must not be null.
        /// </summary>
        private List<T> Validate<T>(List<T> configs, string itemName) where T : IValidationItem
        {
            var validConfigs = new List<T>();

            foreach (var config in configs)
            {
                var errors = new ErrorCollector("{0} {1} configuration error", itemName, config.Name);
                config.Validate(errors);

                if (errors.HasError)
                {
                    this.Logger.LogMessage(
                        "Skipping {0} {1}. It has invalid config: {2}",
                        LogMessageType.Error,
                        itemName.ToLower(),
                        config.Name,
                        errors.ToString());
                }
                else
                {
                    validConfigs.Add(config);
                }
            }

            return validConfigs;
        }

        /// <summary>
        /// Stations are matched by Name. The first pass stops and removes every station that is
        /// missing from the new config; a name that Stations.Find cannot locate is skipped. The
        /// second pass updates stations whose config changed and creates stations that are new.
        /// </summary>
        private void CheckStationChanges(MediaProxyConfig newConfig, MediaProxyConfig oldConfig)
        {
            foreach (var oldStationConfig in oldConfig.Stations)
            {
                var remove = true;

                foreach (var newStationConfig in newConfig.Stations)
                {
                    if (newStationConfig.Name == oldStationConfig.Name)
                    {
                        remove = false;
                        break;
                    }
                }

                if (remove)
                {
                    Station stationToRemove = this.stations.Find(oldStationConfig.Name);
                    if (stationToRemove != null)
                    {
                        this.Logger.LogMessage(
                            "Removing station : {0} [{1}]", stationToRemove.Name, stationToRemove.Id);
                        stationToRemove.Stop();
                        this.stations.Remove(stationToRemove);
                    }
                }
            }

            foreach (var newStationConfig in newConfig.Stations)
            {
                var station = (Station)null;
                var add = true;

                foreach (var oldStationConfig in oldConfig.Stations)
                {
                    if (newStationConfig.Name == oldStationConfig.Name)
                    {
                        add = false;

                        // A station whose config is == to its old config is left untouched and is
                        // not restarted.
                        if (oldStationConfig == newStationConfig)
                        {
                            break;
                        }

                        // The station is looked up by name first and, failing that, by the
                        // config's Id.
                        station = this.stations.Find(newStationConfig.Name);
                        if (station == null)
                        {
                            station = this.stations.Find(newStationConfig.Id);
                        }

                        this.Logger.LogMessage("Updating config for station : {0} [{1}]", station.Name, station.Id);

                        // Both the station settings and the mount changes are applied between
                        // BeginUpdate and EndUpdate.
                        station.BeginUpdate();
                        this.ApplyStationChanges(station, newStationConfig);
                        this.CheckMountChanges(station, newStationConfig, oldStationConfig);
                        station.EndUpdate();
                        break;
                    }
                }

                if (add)
                {
                    this.Logger.LogMessage(
                        "Adding station : {0} [{1}]", newStationConfig.Name, newStationConfig.Id);

                    // A new station is initialized and added to the shared list before its
                    // settings and mounts are applied. A null old config makes CheckMountChanges
                    // add every mount.
                    station = new Station(newStationConfig.Name, this.Logger.GetLogger("Station"))
                              {
                                  CuePointProcessor = this.cuePointProcessor
                              };
                    station.Initialize();

                    this.stations.Add(station);

                    station.BeginUpdate();
                    this.ApplyStationChanges(station, newStationConfig);
                    this.CheckMountChanges(station, newStationConfig, null);
                    station.EndUpdate();
                }
            }
        }

        /// <summary>
        /// Copies the provisioned values onto the station. AdLookup and ProfanityRemoval are
        /// dereferenced, so they must not be null. Durations are in milliseconds: a Duration of
        /// 1500 becomes 1.5 seconds. The last step starts or stops the station to match Enable.
        /// This step runs before CheckMountChanges, so the mounts see the station's new running
        /// state.
        /// </summary>
        private void ApplyStationChanges(Station station, StationConfig newConfig)
        {
            station.Name = newConfig.Name;
            station.Password = newConfig.Password;
            station.Id = newConfig.Id;
            station.Enabled = newConfig.Enable;
            station.MasterMountId = newConfig.MasterMount;

            // Apply Categorizer
            station.AndoXmlCategorizer = newConfig.AndoXmlCategorizer;

            // Apply ad lookup
            station.AdLookupEnabled = newConfig.AdLookup.Enabled;
            station.AdLookupUrl = newConfig.AdLookup.ServiceURL;

            // Apply Profanity Removal
            station.ProfanityEnabled = newConfig.ProfanityRemoval.Enabled;
            station.ProfanityDurationTime = TimeSpan.FromMilliseconds(newConfig.ProfanityRemoval.Duration);
            station.ProfanityReactionTime = TimeSpan.FromMilliseconds(newConfig.ProfanityRemoval.ReactionTime);
            station.ProfanityContent = newConfig.ProfanityRemoval.Content;
            station.ProfanityMethod = newConfig.ProfanityRemoval.Method;

            if (station.Enabled)
            {
                station.Start();
            }
            else
            {
                station.Stop();
            }
        }

        /// <summary>
        /// A mount is identified by its id together with its ReconnectionMode. Changing a mount's
        /// reconnection mode therefore removes it and creates a new one, because the sticky flag
        /// can only be passed to the MountPoint constructor. Removal finds the mount by id, stops
        /// it, then removes it by Name.
        /// </summary>
        private void CheckMountChanges(Station owner, StationConfig newConfig, StationConfig oldConfig)
        {
            if (oldConfig != null)
            {
                foreach (var oldMountConfig in oldConfig.Mounts)
                {
                    var remove = true;

                    foreach (var newMountConfig in newConfig.Mounts)
                    {
                        if (newMountConfig.id == oldMountConfig.id
                            && newMountConfig.ReconnectionMode == oldMountConfig.ReconnectionMode)
                        {
                            remove = false;
                            break;
                        }
                    }

                    if (remove)
                    {
                        MountPoint mountToRemove = owner.MountPointList.Find(oldMountConfig.id);
                        this.Logger.LogMessage("Removing Mount Point : {0} [{1}]", mountToRemove.Name, mountToRemove.Id);
                        mountToRemove.Stop();
                        owner.MountPointList.Remove(mountToRemove.Name);
                    }
                }
            }

            foreach (var newMountConfig in newConfig.Mounts)
            {
                var add = true;

                if (oldConfig != null)
                {
                    foreach (var oldMountConfig in oldConfig.Mounts)
                    {
                        if (newMountConfig.id == oldMountConfig.id
                            && newMountConfig.ReconnectionMode == oldMountConfig.ReconnectionMode)
                        {
                            add = false;

                            // When the mount configs are ==, nothing is reapplied and the mount
                            // keeps running as it was.
                            if (oldMountConfig == newMountConfig)
                            {
                                break;
                            }

                            MountPoint foundMount = owner.MountPointList.Find(newMountConfig.id);
                            this.Logger.LogMessage(
                                "Applying new config to Mount Point : {0} [{1}]", foundMount.Name, foundMount.Id);

                            this.ApplyMountChanges(foundMount, newMountConfig, owner);
                            break;
                        }
                    }
                }

                if (add)
                {
                    this.Logger.LogMessage(
                        "Adding new Mount Point : {0} [{1}] ( {2} )",
                        newMountConfig.Name,
                        newMountConfig.id,
                        newMountConfig.ReconnectionMode);

                    // Sticky is true only for ReconnectionMode.Sticky. StopTimeout and the relay
                    // timeouts are read from the local config in milliseconds. The mount is
                    // initialized and given its settings before it is added to the station's list.
                    var mount = new MountPoint(
                        newMountConfig.id,
                        newMountConfig.Name,
                        newMountConfig.ReconnectionMode == ReconnectionMode.Sticky,
                        this.Logger.GetLogger("MountPoint"))
                                {
                                    StopTimeout = TimeSpan.FromMilliseconds(this.localConfigManager.CurrentConfig.StopTimeout),
                                    ProfanityMediaLocalPath = this.ProfanityMediaLocalPath,
                                    ProfanityMediaRemoteUrl = this.ProfanityMediaRemoteUrl
                                };

                    mount.HttpPreviewServer.Port = this.localConfigManager.CurrentConfig.ServiceHttpPort;
                    mount.Processor.DumpInput = this.localConfigManager.CurrentConfig.DumpInput;
                    mount.Router.DumpOutput = this.localConfigManager.CurrentConfig.DumpOutput;

                    mount.Router.ReceiveTimeout = TimeSpan.FromMilliseconds(this.localConfigManager.CurrentConfig.MediaRelayReceiveTimeout);
                    mount.Router.SendTimeout = TimeSpan.FromMilliseconds(this.localConfigManager.CurrentConfig.MediaRelaySendTimeout);
                    mount.Router.AckTimeout = TimeSpan.FromMilliseconds(this.localConfigManager.CurrentConfig.MediaRelayAckTimeout);
                    mount.Router.ActiveReconnectionTimeoutMs = this.localConfigManager.CurrentConfig.ActiveReconnectionTimeoutMs;
                    mount.Router.PassiveReconnectionTimeoutMs = this.localConfigManager.CurrentConfig.PassiveReconnectionTimeoutMs;

                    mount.Server.CuePointProcessor = this.cuePointProcessor;
                    mount.InternetProbe = this.InternetProbe;

                    mount.Initialize();
                    this.ApplyMountChanges(mount, newMountConfig, owner);

                    owner.MountPointList.Add(mount);
                }
            }
        }

        /// <summary>
        /// Every setting is applied between BeginUpdate and EndUpdate, and the mount is started or
        /// stopped as the last step.
        /// </summary>
        private void ApplyMountChanges(MountPoint mount, MountConfig newConfig, Station owner)
        {
            mount.BeginUpdate();

            mount.Name = newConfig.Name;
            mount.Id = newConfig.id;

            // Apply Output password, which the source gives too
            mount.Router.Password = newConfig.Password;
            mount.Server.Password = newConfig.Password;

            mount.CuepointType = newConfig.CuepointType;

            // Apply mediaformat
            var type = Mpeg.GetContainerType(newConfig.Format);
            // A new multiplexer is built only when none exists or the container type has changed.
            // Otherwise the existing one is kept and only its properties below are updated.
            if (mount.Multiplexer == null || mount.Multiplexer.ContainerType != type)
            {
                switch (type)
                {
                    case ContainerType.MP3:
                        mount.Multiplexer = new Mp3MediaMultiplexer();
                        break;
                    case ContainerType.FLV:
                        mount.Multiplexer = new FlvMediaMultiplexer();
                        break;
                    default:
                        mount.Multiplexer = new RawMediaMultiplexer(type);
                        break;
                }

                mount.Multiplexer.Logger = mount.Logger.GetLogger();
                mount.Multiplexer.Name = mount.Name;
                mount.Multiplexer.Initialize();
            }

            if (mount.Multiplexer is FlvMediaMultiplexer)
            {
                ((FlvMediaMultiplexer)mount.Multiplexer).IsAdaptive = newConfig.IsAdaptive;
            }

            mount.Multiplexer.VideoWidth = Convert.ToInt32(newConfig.VideoWidth);
            mount.Multiplexer.VideoHeight = Convert.ToInt32(newConfig.VideoHeight);
            // VideoRatio is converted with the invariant culture.
            mount.Multiplexer.VideoRatio = Convert.ToDouble(newConfig.VideoRatio, CultureInfo.InvariantCulture);
            // Local per-station overrides take priority over the provisioned buffer times; see
            // GetCuepointBufferMs and GetAudioGrouperBufferMs.
            mount.Multiplexer.CuepointBufferingTime = TimeSpan.FromMilliseconds((this.GetCuepointBufferMs(owner.Name, newConfig.CuepointBufferMs)));
            mount.Multiplexer.AudioGrouperBufferingTime =
                TimeSpan.FromMilliseconds((this.GetAudioGrouperBufferMs(owner.Name, newConfig.AudioGrouperBufferMs)));

            // Apply MediaRelay
            mount.Router.SetMediaRelayList(newConfig.MediaRelays);

            // Apply recording
            mount.Triggers = newConfig.Recording.Triggers;

            // Apply SourceServer
            if (newConfig.EncoderType == "windowsmediaencoder")
            {
                // A Windows Media encoder listens on loopback only, on the mount's own
                // EncoderPort. Convert.ToUInt16 throws OverflowException for values outside
                // 0–65535.
                mount.Server.EncoderType = EncoderType.WindowsMediaEncoder;
                mount.Server.SourceServerEndpoint = new IPEndPoint(IPAddress.Loopback, Convert.ToUInt16(newConfig.EncoderPort));
            }
            else if (newConfig.EncoderType == "mediaencoder" || newConfig.EncoderType == "videoencoder")
            {
                mount.Server.EncoderType = EncoderType.MediaEncoder;
                // mediaencoder and videoencoder mounts share the service-wide TCP port instead of
                // a per-mount port.
                mount.Server.SourceServerEndpoint = new IPEndPoint(IPAddress.Any, this.localConfigManager.CurrentConfig.ServiceTcpPort);
            }
            else if (newConfig.EncoderType == "shoutcast")
            {
                mount.Server.EncoderType = EncoderType.SHOUTCast;
                mount.Server.SourceServerEndpoint = new IPEndPoint(IPAddress.Any, Convert.ToUInt16(newConfig.EncoderPort));
            }
            else if (this.IsEncoderRtmp(newConfig))
            {
                mount.Server.EncoderType = EncoderType.RTMP;
                mount.Server.SourceServerEndpoint = new IPEndPoint(IPAddress.Any, this.localConfigManager.CurrentConfig.RtmpTcpPort);
            }
            else
            {
                // Any other encoder type, including a null one, is treated as Icecast on the
                // service TCP port.
                mount.Server.EncoderType = EncoderType.Icecast;
                mount.Server.SourceServerEndpoint = new IPEndPoint(IPAddress.Any, this.localConfigManager.CurrentConfig.ServiceTcpPort);
            }

            // Apply Safety
            mount.Router.BufferDuration = TimeSpan.FromSeconds(Math.Max(newConfig.SafetySec, 1));

            // Apply MediaRelay Transport Type
            mount.Router.TransportType = Utilities.ToEnum<MediaRelayTransportType>(newConfig.MediaRelayProtocol);

            // NowPlayingURL is URL-decoded before use; for example "a%2Fb" becomes "a/b".
            mount.Enabled = newConfig.Enable;
            mount.Online = newConfig.Online;
            mount.NowPlayingVersion = newConfig.NowPlayingType;
            mount.NowPlayingUrl = HttpUtility.UrlDecode(newConfig.NowPlayingURL);

            // A mount runs only when its station is running and the mount itself is enabled.
            if (owner.IsRunning && mount.Enabled)
            {
                mount.Start();
            }
            else
            {
                mount.Stop();
            }

            mount.EndUpdate();
        }

        /// <summary>
        /// Uses the station's local override when one exists and parses as an integer. For example,
        /// a local "250" returns 250. When the station has no local entry, or the value is missing
        /// or not a number such as "abc", the provisioned value is returned.
        /// </summary>
        private int GetAudioGrouperBufferMs(string stationName, int audioGrouperBufferMs)
        {
            var localStationConfig = this.GetLocalStationConfig(stationName);

            if (localStationConfig == null)
            {
                return audioGrouperBufferMs;
            }

            int station;

            if (!int.TryParse(localStationConfig.AudioGrouperBufferMs, out station))
            {
                return audioGrouperBufferMs;
            }

            return station;
        }

        /// <summary>
        /// Follows the same override rule as GetAudioGrouperBufferMs, applied to the cuepoint
        /// buffer time.
        /// </summary>
        private int GetCuepointBufferMs(string stationName, int cuepointBufferMs)
        {
            var localStationConfig = this.GetLocalStationConfig(stationName);

            if (localStationConfig == null)
            {
                return cuepointBufferMs;
            }

            int cuepoint;

            if (!int.TryParse(localStationConfig.CuepointBufferMs, out cuepoint))
            {
                return cuepointBufferMs;
            }

            return cuepoint;
        }

        /// <summary>
        /// Returns null if the manager, its current config or its station list is missing.
        /// Otherwise it returns the first local entry whose name equals stationName exactly, or
        /// null if there is none.
        /// </summary>
        private StationLocalConfig GetLocalStationConfig(string stationName)
        {
            if (this.localConfigManager == null || this.localConfigManager.CurrentConfig == null ||
                this.localConfigManager.CurrentConfig.Stations == null)
            {
                return null;
            }

            var localStationConfig = this.localConfigManager.CurrentConfig.Stations
                .FirstOrDefault(s => s.Name == stationName);

            return localStationConfig;
        }
    }
}
