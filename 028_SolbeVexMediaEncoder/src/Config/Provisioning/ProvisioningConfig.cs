/*
 * Holds the provisioning XML model for the media encoder and applies it to running stations and
 * mounts. Init creates a file watcher whose OnConfigReceived event passes each received document
 * to ConfigReceivedEventHandler, which deserializes, validates and compares it with the running
 * config. A valid config that differs goes through CheckStationChanges: stations and mounts no
 * longer listed are removed, new ones are created, and ApplyMountChanges copies settings onto
 * every mount of each changed station. An invalid document is logged with its mount passwords
 * masked. Init must run before Logger is assigned, and Stations and MountPointFactory must be set
 * before the watcher delivers a config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Serialization;
using SolbeVex.Common;
using SolbeVex.Common.Collections;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.MediaEncoder.Core;

namespace SolbeVex.MediaEncoder.Config.Provisioning
{
    /// <summary>
    /// The document's root element must be mediaencoder in this XML namespace, or the serializer
    /// throws while reading it.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "mediaencoder", Namespace = "www.solbevex.com")]
    public class MediaEncoderConfig
    {
        /// <summary>
        /// A true value indicates the configuration file for stream configuration has been succesfully validated.
        /// </summary>
        private bool isValid;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public MediaEncoderConfig()
        {
            Stations = new List<StationConfig>();
        }

        [XmlArray("stations")]
        [XmlArrayItem("station", typeof(StationConfig))]
        public List<StationConfig> Stations { get; set; }

        /// <summary>
        /// Optional element as input to provisioning system to set the media-encoder node in to error mode.
        /// </summary>
        [XmlElement(IsNullable = false)]
        public string ErrorCode { get; set; }

        /// <summary>
        /// Returns true if the result of Validate is true.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return isValid;
            }
        }

        /// <summary>
        /// This validates ensures all the elements comply with the desired conduct. That is that there are no duplicated station names,
        /// every station has a valid configuration and so on.
        /// </summary>
        /// <returns><c>true</c> if the configuration file is valid, <c>false</c> otherwise.</returns>
        public bool Validate()
        {
            // A non-empty ErrorCode makes the whole config invalid before any station is examined,
            // and the handler below treats that like any other invalid document.
            if (!string.IsNullOrEmpty(ErrorCode))
            {
                isValid = false;
                return isValid;
            }

            // Each station must have a name, be unique ignoring case and pass its own Validate,
            // and the first failure returns false. An empty station list is valid.
            for (int i = 0; i < Stations.Count; i++)
            {
                if (string.IsNullOrEmpty(Stations[i].Name))
                {
                    isValid = false;
                    return isValid;
                }

                // Names are upper-cased in place, so every later comparison, including the diff
                // against the running config, sees the upper-cased form. For "abc" followed by
                // "ABC", the first becomes "ABC", the inner loop matches the second, and the
                // config is invalid.
                Stations[i].Name = Stations[i].Name.ToUpper();

                // This compares the upper-cased name against the upper-cased form of later entries,
                // so a duplicate that differs only in case is caught.
                for (int j = i + 1; j < Stations.Count; j++)
                {
                    if (Stations[j].Name != null && Stations[i].Name == Stations[j].Name.ToUpper())
                    {
                        isValid = false;
                        return isValid;
                    }
                }

                if (!Stations[i].Validate())
                {
                    isValid = false;
                    return isValid;
                }
            }

            isValid = true;
            return isValid;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            var p = obj as MediaEncoderConfig;
            if ((object)p == null)
            {
                return false;
            }

            // Only the station lists are compared; ErrorCode takes no part in equality.
            return Collection.Equals(Stations, p.Stations);
        }

        public static bool operator ==(MediaEncoderConfig x, MediaEncoderConfig y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            // The cast to object forces a reference comparison, which keeps this operator from
            // calling itself.
            if (((object)x == null) || ((object)y == null))
            {
                return false;
            }

            return x.Equals(y);
        }

        public static bool operator !=(MediaEncoderConfig x, MediaEncoderConfig y)
        {
            return !(x == y);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    [Serializable]
    public class MountConfig
    {
        /// <summary>
        /// A true value indicates the configuration file for stream configuration has been succesfully validated.
        /// </summary>
        private bool isValid;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public MountConfig()
        {
            // Media and AudioLevel start as empty objects, so a mount whose XML lacks those
            // elements still has non-null children when it is validated and applied.
            Media = new MediaConfig();
            AudioLevel = new AudioLevelConfig();
        }

        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("password")]
        public string Password { get; set; }

        [XmlElement("description")]
        public string Description { get; set; }

        [XmlElement("media")]
        public MediaConfig Media { get; set; }

        [XmlElement("audio-level")]
        public AudioLevelConfig AudioLevel { get; set; }

        /// <summary>
        /// Returns true if the result of Validate is true.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return isValid;
            }
        }

        /// <summary>
        /// Name and password must be non-empty and the media block must be valid; the audio-level
        /// block takes no part in this check.
        /// </summary>
        public bool Validate()
        {
            if (string.IsNullOrEmpty(Name)
                || string.IsNullOrEmpty(Password)
                || !Media.Validate())
            {
                isValid = false;
                return isValid;
            }

            isValid = true;
            return isValid;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            var p = obj as MountConfig;
            if ((object)p == null)
            {
                return false;
            }

            // Media and AudioLevel are compared with their own == operators, which compare field
            // values.
            return Name == p.Name
                && Password == p.Password
                && Description == p.Description
                && Media == p.Media
                && AudioLevel == p.AudioLevel;
        }

        public static bool operator ==(MountConfig x, MountConfig y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (((object)x == null) || ((object)y == null))
            {
                return false;
            }

            return x.Equals(y);
        }

        public static bool operator !=(MountConfig x, MountConfig y)
        {
            return !(x == y);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    [Serializable]
    public class WindowConfig
    {
        [XmlElement("peak")]
        public double Peak { get; set; }

        [XmlElement("allowed-loss")]
        public int AllowedLoss { get; set; }

        [XmlElement("min-length-ms")]
        public int MinLengthMs { get; set; }
        
        [XmlElement("leaving-threshold")]
        public double LeavingThreshold { get; set; }

        [XmlElement("entering-threshold")]
        public double EnteringThreshold { get; set; }

        [XmlElement("window-duration-ms")]
        public int WindowDurationMs { get; set; }

        [XmlElement("step-duration-ms")]
        public int StepDurationMs { get; set; }
    }

    [Serializable]
    public class ToneDetectionConfiguration
    {
        [XmlElement("stereo-mode")]
        public string StereoMode { get; set; }

        [XmlElement("tone-frequency")]
        public int ToneFrequency { get; set; }

        [XmlElement("offset-start-ms")]
        public int OffsetStartMs { get; set; }

        [XmlElement("offset-end-ms")]
        public int OffsetEndMs { get; set; }

        [XmlElement("small-window")]
        public WindowConfig SmallWindow { get; set; }

        [XmlElement("big-window")]
        public WindowConfig BigWindow { get; set; }
    }

    [Serializable]
    public class StationConfig
    {
        /// <summary>
        /// A true value indicates the configuration file for stream configuration has been succesfully validated.
        /// </summary>
        private bool isValid;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public StationConfig()
        {
            // VolumeNormalization and Mounts are created up front, so Validate, Equals and
            // ApplyMountChanges can use them without null checks when the XML leaves those
            // elements out.
            VolumeNormalization = new VolumeNormalizationConfig();
            Mounts = new List<MountConfig>();
        }

        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("volume-normalization")]
        public VolumeNormalizationConfig VolumeNormalization { get; set; }

        /// <summary>
        /// ToneDetection takes part in neither StationConfig validation nor equality, so a change
        /// confined to it does not count as a station change.
        /// </summary>
        [XmlElement("tone-detection-configuration")]
        public ToneDetectionConfiguration ToneDetection { get; set; }

        [XmlArray("mounts")]
        [XmlArrayItem("mount", typeof(MountConfig))]
        public List<MountConfig> Mounts { get; set; }

        /// <summary>
        /// Returns true if the result of Validate is true.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return isValid;
            }
        }

        /// <summary>
        /// The result starts as the outcome of the volume-normalization check. Within the loop, a
        /// mount with no name, a repeat of an earlier mount's name ignoring case, or a failing
        /// Validate returns false at once. So an invalid normalization block leaves the station
        /// invalid even when every mount passes. Mount names are upper-cased in place as they are
        /// checked.
        /// </summary>
        public bool Validate()
        {
            isValid = true;

            isValid = VolumeNormalization.Validate();

            for (int i = 0; i < Mounts.Count; i++)
            {
                if (string.IsNullOrEmpty(Mounts[i].Name))
                {
                    isValid = false;
                    return isValid;
                }

                Mounts[i].Name = Mounts[i].Name.ToUpper();

                for (int j = i + 1; j < Mounts.Count; j++)
                {
                    if (Mounts[j].Name != null && Mounts[i].Name == Mounts[j].Name.ToUpper())
                    {
                        isValid = false;
                        return isValid;
                    }
                }

                if (!Mounts[i].Validate())
                {
                    isValid = false;
                    return isValid;
                }
            }

            return isValid;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            var p = obj as StationConfig;
            if ((object)p == null)
            {
                return false;
            }

            return Name == p.Name
                && VolumeNormalization == p.VolumeNormalization
                && Collection.Equals(Mounts, p.Mounts);
        }

        public static bool operator ==(StationConfig x, StationConfig y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (((object)x == null) || ((object)y == null))
            {
                return false;
            }

            return x.Equals(y);
        }

        public static bool operator !=(StationConfig x, StationConfig y)
        {
            return !(x == y);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// Base type for all track types used in the mount configuration.
    /// </summary>
    [Serializable]
    public abstract class TrackConfig
    {
        /// <summary>
        /// The flag is protected so that each concrete track's Validate override can record its
        /// result for IsValid.
        /// </summary>
        protected bool isValid;

        public abstract bool Validate();

        protected TrackConfig()
        {
            // Properties starts empty, so track equality can compare property lists even when the
            // XML has no properties element.
            Properties = new List<TrackPropertyConfig>();
        }

        [XmlElement("track-number")]
        public int TrackNumber { get; set; }

        [XmlElement("codec")]
        public string Codec { get; set; }

        [XmlElement("bitrate")]
        public int Bitrate { get; set; }

        [XmlArray("properties")]
        [XmlArrayItem("property", typeof(TrackPropertyConfig))]
        public List<TrackPropertyConfig> Properties { get; set; }

        /// <summary>
        /// Returns true if the result of Validate is true.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return isValid;
            }
        }
    }

    /// <summary>
    /// Type that defines a key value pair for a specific track.
    /// </summary>
    [Serializable]
    public class TrackPropertyConfig
    {
        private bool isValid;

        /// <summary>
        /// Name of the property.
        /// </summary>
        [XmlAttribute("name")]
        public string Name { get; set; }

        /// <summary>
        /// Type of "Value" in .NET. Type naming convention is as explained in
        /// https://msdn.microsoft.com/en-us/library/system.type_methods(v=vs.110).aspx
        /// TypeName
        /// The type name, including the namespace but not the assembly.
        /// </summary>
        [XmlAttribute("type")]
        public string Type { get; set; }

        /// <summary>
        /// Value associated with the property.
        /// This value must be convertible to the specific property as defined by the "Type".
        /// </summary>
        [XmlText]
        public string Value { get; set; }

        /// <summary>
        /// Returns true if the result of Validate is true.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return isValid;
            }
        }

        /// <summary>
        /// Every property is accepted; the cached flag becomes true once Validate has run.
        /// </summary>
        public bool Validate()
        {
            isValid = true;
            return isValid;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            var p = obj as TrackPropertyConfig;
            if ((object)p == null)
            {
                return false;
            }

            return Name == p.Name && Type == p.Type && Value == p.Value;
        }

        public static bool operator ==(TrackPropertyConfig x, TrackPropertyConfig y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (((object)x == null) || ((object)y == null))
            {
                return false;
            }

            return x.Equals(y);
        }

        public static bool operator !=(TrackPropertyConfig x, TrackPropertyConfig y)
        {
            return !(x == y);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    [Serializable]
    public class VideoTrackConfig : TrackConfig
    {
        [XmlElement("framerate")]
        public string FrameRate { get; set; }

        [XmlElement("width")]
        public int Width { get; set; }

        [XmlElement("height")]
        public int Height { get; set; }

        [XmlElement("aspect-ratio")]
        public string AspectRatio { get; set; }

        [XmlElement("keyframe-interval")]
        public int KeyFrameInterval { get; set; }

        /// <summary>
        /// Codec and frame rate must be non-empty, and width and height strictly positive; bitrate
        /// and keyframe interval are not checked. On success the codec is upper-cased in place.
        /// </summary>
        public override bool Validate()
        {
            if (string.IsNullOrEmpty(Codec)
                || string.IsNullOrEmpty(FrameRate)
                || Width <= 0
                || Height <= 0)
            {
                isValid = false;
                return isValid;
            }

            Codec = Codec.ToUpper();

            isValid = true;
            return isValid;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) 
            {
                return false;
            }

            var p = obj as VideoTrackConfig;
            if ((object)p == null)
            {
                return false;
            }

            return TrackNumber == p.TrackNumber
                && Codec == p.Codec
                && Bitrate == p.Bitrate
                && FrameRate == p.FrameRate
                && Width == p.Width
                && Height == p.Height
                && AspectRatio == p.AspectRatio
                && KeyFrameInterval == p.KeyFrameInterval
                && Collection.Equals(Properties, p.Properties);
        }

        public static bool operator ==(VideoTrackConfig x, VideoTrackConfig y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (((object)x == null) || ((object)y == null))
            {
                return false;
            }

            return x.Equals(y);
        }

        public static bool operator !=(VideoTrackConfig x, VideoTrackConfig y)
        {
            return !(x == y);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// Object to handle provisioning configuration changes.
    /// </summary>
    public class ProvisioningConfig
    {
        /// <summary>
        /// Raises OnConfigReceived with an XmlReader over each received provisioning document.
        /// </summary>
        private ConfigFileWatcher fileWatcher;

        /// <summary>
        /// Holds the last valid config that was applied. It starts empty, so the first valid config
        /// is diffed against no stations and each of its stations is added.
        /// </summary>
        private MediaEncoderConfig runningConfig;

        private ILogger logger;

        /// <summary>
        /// This function initializes the FileWatcher to the path of Provisioning Configuration File.
        /// </summary>
        /// <param name="pathToConfigurationFile">Path to Configuration File</param>
        public void Init(string pathToConfigurationFile)
        {
            runningConfig = new MediaEncoderConfig();

            fileWatcher = new ConfigFileWatcher();
            fileWatcher.Path = pathToConfigurationFile;

            fileWatcher.OnConfigReceived += ConfigReceivedEventHandler;
        }

        /// <summary>
        /// A collection of stations. Stations are part of the domain model.
        /// </summary>
        public Stations Stations { get; set; } 

        /// <summary>
        /// The default logger for ProvisioningConfig. This should not be used directly.
        /// Intented use is in the Station and MountPoint child objects to create
        /// children loggers each with their own categories.
        /// </summary>
        public ILogger Logger 
        {
            get
            {
                return logger; 
            }
            // The setter uses fileWatcher, so Init must have run before a logger is assigned.
            set 
            { 
                logger = value;
                fileWatcher.Logger = logger.GetLogger(fileWatcher);
            }
        }

        /// <summary>
        /// Creates a MountPoint for each mount name that first appears in a received config.
        /// </summary>
        public IMountPointFactory MountPointFactory { get; set; }

        /// <summary>
        /// This function starts the filewatcher for any changes to the provisioning configuration file
        /// </summary>
        public void Start()
        {
            fileWatcher.Start();
        }

        /// <summary>
        /// Stops the filewatcher for any changes to the provisioning configuration file
        /// </summary>
        public void Stop()
        {
            fileWatcher.Stop();
        }

        /// <summary>
        /// Event Handler to read XML exactly as received from the fileWatcher.OnConfigReceived event.
        /// </summary>
        /// <param name="configXml">XmlReader</param>
        public void ConfigReceivedEventHandler(XmlReader configXml)
        {
            // fail safe to running config is configXml is bad
            var newConfig = new MediaEncoderConfig();

            XmlSerializer serializer = new XmlSerializer(typeof(MediaEncoderConfig));

            try
            {
                // If deserialization throws, newConfig stays the default instance, whose IsValid
                // is false because Validate never ran on it. The code below then takes the invalid
                // branch and logs an empty station list.
                newConfig = (MediaEncoderConfig)serializer.Deserialize(configXml);

                // NOTE: This creates an invalid configuration to have duplicate names for
                // stations and mounts
                newConfig.Validate();
            }
            catch (Exception)
            {
                // do not change anything, keep running
            }

            if (newConfig.IsValid)
            {
                // The != goes through MediaEncoderConfig.Equals, which compares station lists with
                // Collection.Equals rather than by reference. Validate has already upper-cased the
                // names on both sides.
                if (runningConfig != newConfig)
                {
                    // Changes are applied before runningConfig is replaced, because
                    // CheckStationChanges diffs the new config against the old one.
                    CheckStationChanges(newConfig, runningConfig);
                    runningConfig = newConfig;
                }
            }
            else
            {
                // log error of invalid config
                this.Logger.LogMessage(
                    "ProvisioningConfig: Invalid config for defined stations.",
                    LogMessageType.Error);

                // passwords are not written to the log
                foreach (var station in newConfig.Stations)
                {
                    // Null stations and null mount lists are skipped, so masking cannot throw
                    // while the rejected document is being logged.
                    if (station == null || station.Mounts == null)
                    {
                        continue;
                    }

                    foreach (var mount in station.Mounts)
                    {
                        if (mount != null && !string.IsNullOrEmpty(mount.Password))
                        {
                            // Masking edits the rejected config object itself, which is discarded
                            // after logging, so only the logged XML is affected.
                            mount.Password = "***";
                        }
                    }
                }

                this.Logger.LogMessage(
                  Utilities.ToXmlString(newConfig),
                  LogMessageType.Error);
                // keep running
            }
        }

        private void CheckStationChanges(MediaEncoderConfig newConfig, MediaEncoderConfig oldConfig)
        {
            // check for removals
            foreach (var oldStation in oldConfig.Stations)
            {
                // A station counts as removed when no station in the new config has the same
                // upper-cased name.
                if (newConfig.Stations.All(s => s.Name != oldStation.Name))
                {
                    var removedStation = this.Stations.Find(oldStation.Name);
                    if (removedStation != null)
                    {
                        this.Logger.LogMessage(
                            "ProvisioningConfig: Removing station : {0}",
                            removedStation.Name);

                        // Dispose runs first. The Remove that follows makes Stations call Stop and
                        // Dispose again, and both return without effect on a station that is
                        // already stopped and disposed.
                        removedStation.Dispose();
                        this.Stations.Remove(removedStation);
                    }
                }
            }

            // check for additions and updates
            foreach (var newStation in newConfig.Stations)
            {
                // A station with no matching old entry is new. It is created, given a logger and
                // added to Stations before its mounts are applied.
                var oldStation = oldConfig.Stations.FirstOrDefault(s => s.Name == newStation.Name);
                Station station;

                if (oldStation == null)
                {
                    this.Logger.LogMessage(
                        "ProvisioningConfig: Adding station : {0}",
                        newStation.Name);

                    station = new Station(newStation.Name);
                    station.Logger = Logger.GetLogger(station);
                    this.Stations.Add(station);
                }
                else
                {
                    station = this.Stations.Find(newStation.Name);
                }

                // For a new station oldStation is null, so this operator returns true and the
                // station is started and all its mounts created. An existing station is only
                // touched when StationConfig equality (name, normalization block and mount list)
                // reports a difference.
                if(oldStation != newStation)
                {
                    this.Logger.LogMessage(
                        "ProvisioningConfig: Updating config for station : {0}", station.Name);

                    ApplyStationChanges(station, newStation);

                    CheckMountChanges(station, newStation, oldStation);
                }
            }
        }

        private static void ApplyStationChanges(Station station, StationConfig newConfig)
        {
            // Start returns at once if the station is already running.
            station.Start();
        }

        /// <summary>
        /// Lists the method names that enable normalization. The lookup is an exact, case-sensitive
        /// match, so "r128" enables it and "R128" does not.
        /// </summary>
        private static readonly List<string> VOLUME_NORMALIZATION_LIST = new List<string>()
        {
            "r128",
            "a85",
            "rg",
            "rg2"
        };

        private const bool TONE_DETECTION_TOGGLE = false;

        private void CheckMountChanges(
            Station owner, StationConfig newConfig, StationConfig oldConfig)
        {
            // oldConfig is null for a newly added station, so there is nothing to remove.
            if (oldConfig != null)
            {
                // check for removals
                foreach (var oldMount in oldConfig.Mounts)
                {
                    // A mount is removed by name: the domain mount is looked up, disposed and then
                    // taken out of the station's list, which raises MountRemoved.
                    if (newConfig.Mounts.All(s => s.Name != oldMount.Name))
                    {
                        var mount = owner.MountPointList.Find(oldMount.Name);
                        this.Logger.LogMessage(
                            "ProvisioningConfig: Removing Mount Point : {0}", mount.Name);
                        mount.Dispose();
                        owner.MountPointList.Remove(mount.Name);
                    }
                }
            }
            
            // check for additions and updates
            foreach (var newMounts in newConfig.Mounts)
            {
                MountConfig oldMount = null;

                if (oldConfig != null)
                {
                   oldMount = oldConfig.Mounts.FirstOrDefault(s => s.Name == newMounts.Name);
                }

                MountPoint mount;
                // An unknown name creates a mount through the factory, and a known name reuses the
                // existing mount. Either way ApplyMountChanges runs next, so every mount of a
                // changed station is reapplied, not only those whose settings differ.
                if (oldMount == null)
                {
                    this.Logger.LogMessage(
                        "ProvisioningConfig: Adding new Mount Point : {0}", newMounts.Name);

                    mount = this.MountPointFactory.CreateMountPoint(newMounts.Name);
                    // When the mount is added on the next line, MountPoints.OnInsertComplete
                    // assigns its own child logger, which replaces this one.
                    mount.Logger = owner.Logger.GetLogger(mount);
                    owner.MountPointList.Add(mount);
                }
                else
                {
                    mount = owner.MountPointList.Find(newMounts.Name);
                }

                ApplyMountChanges(mount, newMounts, owner, newConfig);
            }
        }
        
        private void ApplyMountChanges(
            MountPoint mount,
            MountConfig newConfig,
            Station owner,
            StationConfig ownerConfig)
        {
            // All settings below are changed between BeginUpdate and EndUpdate. QosEngine.Monitor
            // skips mounts whose IsUpdating is set.
            mount.BeginUpdate();

            mount.Description = newConfig.Description;

            // The stream identity (mount name, password and format) comes from provisioning, while
            // the server address and port come from the mount's local config.
            mount.StreamConfig = new StreamConfig(
                newConfig.Name,
                newConfig.Password,
                newConfig.Media.Format,
                mount.LocalConfig.StreamingIp,
                mount.LocalConfig.StreamingPort);

            // Tone detection is cleared here whatever the station's tone detection settings
            // contain.
            mount.ToneDetectionConfig = null;

            mount.AudioLevelDetector.DeadAirDetectionEnabled = newConfig.AudioLevel.DeadairEnable;
            mount.AudioLevelDetector.DeadAirThreshold = newConfig.AudioLevel.DeadairPower;
            mount.AudioLevelDetector.LowLevelDetectionEnabled = newConfig.AudioLevel.LowlevelEnable;
            mount.AudioLevelDetector.LowLevelThreshold = newConfig.AudioLevel.LowlevelPower;
            mount.AudioLevelDetector.ClippingDetectionEnabled = newConfig.AudioLevel.ClippingEnable;
            mount.AudioLevelDetector.ClippingThreshold = newConfig.AudioLevel.ClippingPower;
            // AlertTimeout is read as seconds and InjectionPacketMS as milliseconds, so values of
            // 30 and 20 become 30 s and 20 ms.
            mount.AudioLevelDetector.AlertTimeout = TimeSpan.FromSeconds(newConfig.AudioLevel.AlertTimeout);
            mount.AudioLevelInjector.Enabled = newConfig.AudioLevel.InjectionEnable;
            mount.AudioLevelInjector.ApplySamplerSettings(
                        newConfig.AudioLevel.InjectionSamplesPerPacket,
                        TimeSpan.FromMilliseconds(newConfig.AudioLevel.InjectionPacketMS));

            // Local normalization tuning is copied only when the owning station has local
            // settings; otherwise the mount keeps its current values. Both interval settings are
            // read as seconds.
            if (owner.VolumeNormalizationSettings != null)
            {
                mount.VolumeNormalization.GainAdjustStep = 
                    owner.VolumeNormalizationSettings.GainAdjustStep;
                mount.VolumeNormalization.BucketCount = 
                    owner.VolumeNormalizationSettings.BucketCount;
                mount.VolumeNormalization.BucketInterval = 
                    TimeSpan.FromSeconds(owner.VolumeNormalizationSettings.BucketIntervalSec);
                mount.VolumeNormalization.GainAdjustInterval = 
                    TimeSpan.FromSeconds(owner.VolumeNormalizationSettings.GainAdjustIntervalSec);
                mount.VolumeNormalization.LevelTolerance = 
                    owner.VolumeNormalizationSettings.LevelTolerance;
            }

            // Normalization is enabled only when the station block is enabled and names a listed
            // method, and the provisioned Level then becomes the target volume. Enabled with
            // method "a85" and level -24 gives a TargetVolume of -24. An unlisted method turns
            // normalization off.
            if (ownerConfig.VolumeNormalization.Enabled 
                    && VOLUME_NORMALIZATION_LIST.Contains(
                        ownerConfig.VolumeNormalization.Method))
            {
                mount.VolumeNormalization.Enabled = true;
                mount.VolumeNormalization.TargetVolume = ownerConfig.VolumeNormalization.Level;
            }
            else
            {
                mount.VolumeNormalization.Enabled = false;
            }

            // The loop works on a copy so that matched tracks can be crossed off without touching
            // mount.Tracks, and matching uses each track's Equals. Example: the mount has A and B,
            // and the config lists B', equal to B, and a new C. B is crossed off, C is added, and
            // A, left in the copy, is then removed, leaving B and C.
            var oldConfigTracks = new List<TrackConfig>(mount.Tracks);
            foreach (var newMountTrack in newConfig.Media.Tracks)
            {
                // check if the track already exists, remove from oldConfigTracks if found
                // otherwise add to mount.Tracks
                if (oldConfigTracks.Contains(newMountTrack))
                {
                    oldConfigTracks.Remove(newMountTrack);
                    continue;
                }

                mount.Tracks.Add(newMountTrack);
            }

            // now all the remaining tracks in oldConfigTracks need to be removed from mount.Tracks
            // they are no longer in the config file
            foreach (var oldConfigTrack in oldConfigTracks)
            {
                mount.Tracks.Remove(oldConfigTrack);
            }

            mount.EndUpdate();
        }
    }
}
