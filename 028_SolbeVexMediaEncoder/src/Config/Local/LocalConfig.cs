/*
 * Keeps the encoder's local settings as an in-memory XML-backed tree of stations, mounts, tracks
 * and capture devices, read from and written to the file at Path. Path and Logger must be set,
 * then Initialize called, before any other member, because the getters and lookups read
 * mediaEncoderLocalConfig without a null check. Reads walk the tree and return null, false or a
 * default when a level is missing. Every setter creates the missing levels, changes the tree in
 * place and calls SaveConfig, which validates and rewrites the whole file, retrying once. The
 * audio and video provider interfaces share one set of generic helpers, with the device config
 * type chosen per interface.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using MediaCommon;
using MediaCommon.Audio;
using MediaCommon.Video;
using MediaCore.Devices;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Collections;
using System.Threading;
using SolbeVex.MediaEncoder.Config.Local.Audio;
using SolbeVex.MediaEncoder.Config.Local.Video;
using System.Xml.Serialization;
using System.Xml;
using SolbeVex.MediaEncoder.Config.Local;

namespace SolbeVex.MediaEncoder.Config.Local
{
    public class LocalConfig : ILocalConfig, IDeviceConfigProvider<AudioFormat>, IDeviceConfigProvider<VideoFormat>
    {
        /// <summary>
        /// Attached to every AudioFormat built by ConvertToAudioFormat; no frame length is stored
        /// in the file, so loaded audio formats always carry 100 ms.
        /// </summary>
        private readonly TimeSpan DEFAULT_FRAME_LENGTH = TimeSpan.FromMilliseconds(100);
        /// <summary>
        /// Fallbacks returned by the properties below when the stored value is zero, or null or
        /// empty for the IP.
        /// </summary>
        private const Int32 DEFAULT_PEAK_SAMPLING_RATE = 5;
        private const Int32 DEFAULT_PEAK_SAMPLING_DIVIDER = 10;
        private const Int32 DEFAULT_STREAMER_BUFFER_SIZE = 256;
        private const String DEFAULT_STREAMING_IP = "127.0.0.1";
        private const Int32 DEFAULT_STREAMING_PORT = 31313;

        /// <summary>
        /// Shared by all instances and used only for writing in AttemptToSave; LoadConfig builds
        /// its own serializer for reading.
        /// </summary>
        private static readonly XmlSerializer configSerializer = new XmlSerializer(typeof(MediaEncoderLocalConfig));

        /// <summary>
        /// Root of the settings tree, null until Initialize runs. LoadConfig replaces it, while
        /// setters change it in place before SaveConfig writes it whole.
        /// </summary>
        private MediaEncoderLocalConfig mediaEncoderLocalConfig;

        public SolbeVex.Common.Logging.Logger.ILogger Logger { get; set; }
        public String Path { get; set; }

        /// <summary>
        /// Logger must already be set, since a failed load logs through it.
        /// </summary>
        public void Initialize()
        {
            LoadConfig();
        }

        /// <summary>
        /// Walks device of type U, then filter, then property without creating anything, and
        /// returns false at the first missing level with value untouched. The stored string goes
        /// through the TypeConverter for T, for example T = int with "42" gives 42; a string the
        /// converter rejects throws out of this method rather than returning false.
        /// </summary>
        private bool LoadFilterProperty<T, U>(String deviceId, String filter, String property, ref T value)
            where U: CaptureDeviceLocalConfig, new()
        {
            U device = GetDeviceConfig<U>(deviceId);
            if (device == null) return false;

            PropertyLocalConfig prop = GetFilterProperty(device, filter, property);
            if (prop == null) return false;

            TypeConverter tc = TypeDescriptor.GetConverter(typeof(T));
            value = (T)tc.ConvertFromString(prop.Value);

            return true;
        }

        /// <summary>
        /// Creates the device, filter and property as needed, stores value.ToString() and writes
        /// the file. Reading it back relies on T's converter accepting that text, for example a
        /// bool saved as "True".
        /// </summary>
        private void SaveFilterProperty<T, U>(String deviceId, String filter, String property, T value)
            where U : CaptureDeviceLocalConfig, new()
        {
            U device = GetDeviceConfig<U>(deviceId, true);
            PropertyLocalConfig prop = GetFilterProperty(device, filter, property, true);

            prop.Value = prop.Value = value.ToString();
            // Each setter persists at once, so one call means one full file write.
            SaveConfig();
        }

        private void LoadConfig()
        {
            MediaEncoderLocalConfig encConf = new MediaEncoderLocalConfig();
            XmlSerializer serializer = new XmlSerializer(typeof(MediaEncoderLocalConfig));

            try
            {
                // A missing or unreadable file throws here and is caught below, so a first run
                // reaches the IsValid check with the newly built config.
                using (TextReader reader = new StreamReader(Path))
                {
                    encConf = (MediaEncoderLocalConfig)serializer.Deserialize(reader);
                    encConf.Validate();
                }
            }
            catch (Exception e)
            {
                Logger.LogMessage("LocalConfigManager: Cannot load local config", LogMessageType.Error, e);
            }

            // Nothing is written here; a rejected file is only overwritten with the empty config
            // by the next SaveConfig.
            if (encConf.IsValid)
                mediaEncoderLocalConfig = encConf;
            else
            {
                Logger.LogMessage("LocalConfigManager: Invalid local config, overwriting with empty one.", LogMessageType.Warning);

                mediaEncoderLocalConfig = new MediaEncoderLocalConfig();
            }
        }

        #region Audio data

        /// <summary>
        /// Returns the device of the first audio track in the mount, ignoring track ids, or null if
        /// the station, mount, media or track is absent.
        /// </summary>
        public string GetMountAudioDeviceId(String stationId, String mountId)
        {
            return GetMountDeviceId<AudioTrackLocalConfig>(stationId, mountId);
        }

        /// <summary>
        /// Null when the station is not configured, as well as when the station stores no device.
        /// </summary>
        public String GetDefaultAudioDeviceId(String stationId)
        {
            StationLocalConfig station = GetStation(stationId);
            if (station == null) return null;

            return station.AudioDeviceId;
        }

        /// <summary>
        /// Creates each missing level: on an empty config,
        /// SetDeviceId&lt;AudioTrackLocalConfig&gt;("s1", "m1", 0, "dev") adds station s1, mount m1
        /// and audio track 0 with DeviceId "dev", then saves.
        /// </summary>
        public void SetDeviceId<T>(String stationId, String mountId, int trackId, String deviceId)
            where T : TrackLocalConfig, new()
        {
            StationLocalConfig station = GetStation(stationId, true);
            MountLocalConfig mount = GetMount(station, mountId, true);
            GetTrack<T>(mount, trackId).DeviceId = deviceId;

            SaveConfig();
        }

        public void SetDefaultAudioDeviceId(String stationId, string deviceId)
        {
            StationLocalConfig station = GetStation(stationId, true);
            station.AudioDeviceId = deviceId;
            
            SaveConfig();
        }

        /// <summary>
        /// Null when the device is not stored or its FormatSpecified is false.
        /// </summary>
        AudioFormat IDeviceConfigProvider<AudioFormat>.LoadDeviceConfig(String deviceId)
        {
            return ConvertToAudioFormat(GetDeviceConfig<AudioDeviceLocalConfig>(deviceId));
        }

        /// <summary>
        /// Stores only bits, channels, format and sampling; the format's FrameLength is not
        /// persisted.
        /// </summary>
        void IDeviceConfigProvider<AudioFormat>.SaveDeviceConfig(String deviceId, AudioFormat format)
        {
            AudioDeviceLocalConfig audioDevice = GetDeviceConfig<AudioDeviceLocalConfig>(deviceId, true);

            audioDevice.Bits = format.Bits;
            audioDevice.Channels = format.Channels;
            audioDevice.Format = format.Format;
            audioDevice.Sampling = format.Sampling;

            SaveConfig();
        }

        /// <summary>
        /// Routes to the generic helper with the audio device type, and GetDeviceConfig filters by
        /// that type, so an audio and a video device with the same id are separate entries.
        /// </summary>
        bool IDeviceConfigProvider<AudioFormat>.LoadFilterProperty<T>(String deviceId, String filter, String property, ref T value)
        {
            return LoadFilterProperty<T, AudioDeviceLocalConfig>(deviceId, filter, property, ref value);
        }

        void IDeviceConfigProvider<AudioFormat>.SaveFilterProperty<T>(String deviceId, String processor, String property, T value)
        {
            SaveFilterProperty<T, AudioDeviceLocalConfig>(deviceId, processor, property, value);
        }

        #endregion

        #region Video data
        public String GetMountVideoDeviceId(String stationId, String mountId)
        {
            return GetMountDeviceId<VideoTrackLocalConfig>(stationId, mountId);
        }

        VideoFormat IDeviceConfigProvider<VideoFormat>.LoadDeviceConfig(String deviceId)
        {
            return ConvertToVideoFormat(GetDeviceConfig<VideoDeviceLocalConfig>(deviceId));
        }

        void IDeviceConfigProvider<VideoFormat>.SaveDeviceConfig(String deviceId, VideoFormat format)
        {
            VideoDeviceLocalConfig videoDevice = GetDeviceConfig<VideoDeviceLocalConfig>(deviceId, true);
            videoDevice.Format = format.Format;
            // Frame rate is kept as text and read back with Double.TryParse in
            // ConvertToVideoFormat; both conversions use the current culture.
            videoDevice.FrameRate = format.FrameRate.ToString();
            videoDevice.Height = format.Height;
            videoDevice.Width = format.Width;

            SaveConfig();
        }

        bool IDeviceConfigProvider<VideoFormat>.LoadFilterProperty<T>(String deviceId, String filter, String property, ref T value)
        {
            return LoadFilterProperty<T, VideoDeviceLocalConfig>(deviceId, filter, property, ref value);
        }

        void IDeviceConfigProvider<VideoFormat>.SaveFilterProperty<T>(String deviceId, String processor, String property, T value)
        {
            SaveFilterProperty<T, VideoDeviceLocalConfig>(deviceId, processor, property, value);
        }

        /// <summary>
        /// Gets volume normalization settings for the given station ID.
        /// </summary>
        public VolumeNormalizationLocalConfig GetVolumeNormalizationSettings(string stationId)
        {
            // Null when the station is not configured.
            StationLocalConfig station = GetStation(stationId);
            if (station == null) return null;

            return station.VolumeNormalization;
        }

        #endregion

        /// <summary>
        /// Peak sampling rate. This property limits the number of peaks that are acquired per second (per device)
        /// in order to avoid CPU overload. As soon as audio source provides more peaks than allowed (based on
        /// peak sampling rate), the exceeding peaks will be lost. This property cannot be 0.
        /// </summary>
        public uint PeakSamplingRate 
        {
            get
            {
                // Reads VuMeterFrameRate; zero counts as unset, so a stored 0 gives 5.
                return mediaEncoderLocalConfig.VuMeterFrameRate != 0 ? mediaEncoderLocalConfig.VuMeterFrameRate : DEFAULT_PEAK_SAMPLING_RATE;
            }
        }

        public uint PeakSamplingDivider
        {
            get
            {
                // A stored 0 gives 10.
                return mediaEncoderLocalConfig.PeakSamplingDivider != 0 ? mediaEncoderLocalConfig.PeakSamplingDivider : DEFAULT_PEAK_SAMPLING_DIVIDER;
            }
        }

        /// <summary>
        /// Streamer buffer size.
        /// </summary>
        public uint StreamerBufferSize
        {
            get
            {
                // A stored 0 gives 256.
                return mediaEncoderLocalConfig.StreamerBufferSize != 0 ? mediaEncoderLocalConfig.StreamerBufferSize : DEFAULT_STREAMER_BUFFER_SIZE;
            }
        }

        /// <summary>
        /// Local IP address where this media encoder instance listens for the incoming websocket player connections.
        /// 
        /// If not set in the local configuration file, default value is 127.0.0.1.
        /// </summary>
        public String StreamingIp
        {
            get
            {
                // A value of only whitespace is not empty and is returned as is.
                return !String.IsNullOrEmpty(mediaEncoderLocalConfig.StreamingIp) ?
                    mediaEncoderLocalConfig.StreamingIp : DEFAULT_STREAMING_IP;
            }
        }

        /// <summary>
        /// Local port where this media encoder instance listens for the incoming websocket player connections.
        /// 
        /// If not set in the local configuration file, default value is 31313.
        /// </summary>
        public Int32 StreamingPort
        {
            get
            {
                // Only zero counts as unset; a stored negative value is returned unchanged.
                return mediaEncoderLocalConfig.StreamingPort != 0 ? mediaEncoderLocalConfig.StreamingPort : DEFAULT_STREAMING_PORT;
            }
        }

        #region Private StationManager device logic

        /// <summary>
        /// GetMount returns null for a null station, so a missing station and a missing mount both
        /// end in null here.
        /// </summary>
        private String GetMountDeviceId<T>(String stationId, String mountId)
            where T: TrackLocalConfig
        {
            StationLocalConfig station = GetStation(stationId);
            MountLocalConfig mount = GetMount(station, mountId);

            if (mount == null || mount.Media == null || mount.Media.Tracks == null)
                return null;

            // The first track of type T in list order wins regardless of its Id, so a mount with
            // several audio tracks reports only the earliest.
            TrackLocalConfig track = mount.Media.Tracks.FirstOrDefault(t => t is T);

            if (track == null)
                return null;

            return track.DeviceId;
        }

        /// <summary>
        /// With create false this never changes the tree; with create true it ensures the list and
        /// appends a station with the id exactly as passed.
        /// </summary>
        private StationLocalConfig GetStation(String stationId, bool create = false)
        {
            if (mediaEncoderLocalConfig.Stations == null)
            {
                if (!create)
                    return null;

                mediaEncoderLocalConfig.Stations = new List<StationLocalConfig>();
            }

            // A case-insensitive comparison, since Validate upper-cases Ids on load and save.
            StationLocalConfig station = mediaEncoderLocalConfig.Stations.
                FirstOrDefault(s => String.Equals(s.Id, stationId, StringComparison.OrdinalIgnoreCase));

            if (station != null)
                return station;

            if (!create)
                return null;

            station = new StationLocalConfig { Id = stationId };
            // The new station is at once part of the tree that the next SaveConfig writes.
            mediaEncoderLocalConfig.Stations.Add(station);

            return station;
        }

        /// <summary>
        /// Same find-or-create pattern as GetStation with a case-insensitive id match; a null
        /// station yields null even when create is true.
        /// </summary>
        private MountLocalConfig GetMount(StationLocalConfig station, String mountId, bool create = false)
        {
            if (station == null)
                return null;
            
            if (station.Mounts == null)
            {
                if (!create)
                    return null;

                station.Mounts = new List<MountLocalConfig>();
            }

            MountLocalConfig mount = station.Mounts.FirstOrDefault(m => String.Equals(m.Id, mountId, StringComparison.OrdinalIgnoreCase));

            if (mount != null)
                return mount;

            if (!create)
                return null;

            mount = new MountLocalConfig { Id = mountId };
            station.Mounts.Add(mount);

            return mount;
        }

        /// <summary>
        /// Unlike the other lookups it has no create flag: it always adds missing media, track list
        /// and track, and only a null mount stops it. A match needs both type T and Id, so audio
        /// track 0 and video track 0 can coexist.
        /// </summary>
        private TrackLocalConfig GetTrack<T>(MountLocalConfig mount, int trackId)
            where T:TrackLocalConfig, new()
        {
            if (mount == null)
                return null;

            if (mount.Media == null)
                mount.Media = new MediaLocalConfig();

            if (mount.Media.Tracks == null)
                mount.Media.Tracks = new List<TrackLocalConfig>();

            TrackLocalConfig track = mount.Media.Tracks.FirstOrDefault(t => (t is T) && t.Id == trackId);

            if (track != null)
                return track;

            track = new T { Id = trackId };
            mount.Media.Tracks.Add(track);

            return track;
        }

        /// <summary>
        /// Matches by runtime type, then by exact, case-sensitive id. Returns null only when
        /// nothing matches and create is false; CaptureDevices is expected to be non-null.
        /// </summary>
        private T GetDeviceConfig<T>(String deviceId, bool create = false)
            where T : CaptureDeviceLocalConfig, new()
        {
            T device = mediaEncoderLocalConfig.CaptureDevices.OfType<T>().FirstOrDefault(c => c.Id == deviceId);

            if (device == null && create)
            {
                device = new T { Id = deviceId };
                mediaEncoderLocalConfig.CaptureDevices.Add(device);
            }

            return device;
        }

        /// <summary>
        /// Filter and property names are compared exactly; with create false the first missing
        /// level returns null. device.Filters and each filter's Properties are expected to be
        /// non-null.
        /// </summary>
        private PropertyLocalConfig GetFilterProperty(CaptureDeviceLocalConfig device,
            String filterName, String propertyName, bool create = false)
        {
            FilterLocalConfig filter = device.Filters.FirstOrDefault(c => c.Name == filterName);

            if (filter == null)
            {
                if (!create) return null;

                filter = new FilterLocalConfig { Name = filterName };
                device.Filters.Add(filter);
            }

            PropertyLocalConfig property = filter.Properties.FirstOrDefault(c => c.Name == propertyName);
            
            if (property == null)
            {
                if (!create) return null;

                property = new PropertyLocalConfig { Name = propertyName };
                filter.Properties.Add(property);
            }

            return property;
        }

        private VideoFormat ConvertToVideoFormat(VideoDeviceLocalConfig videoConfig)
        {
            if (videoConfig == null || !videoConfig.FormatSpecified) return null;

            double fr;
            // The result of TryParse is ignored, so a missing or unparsable frame rate such as
            // "abc" leaves fr at 0.
            Double.TryParse(videoConfig.FrameRate, out fr);
            VideoFormat videoFormat = new VideoFormat
            {
                Format = videoConfig.Format,
                FrameRate = fr,
                Height = videoConfig.Height,
                Width = videoConfig.Width
            };

            return videoFormat;
        }

        /// <summary>
        /// Returns null for an absent device or one whose FormatSpecified is false; otherwise
        /// copies the four stored fields and adds the fixed 100 ms frame length.
        /// </summary>
        private AudioFormat ConvertToAudioFormat(AudioDeviceLocalConfig audioConfig)
        {
            if (audioConfig == null || !audioConfig.FormatSpecified) return null;

            AudioFormat audioFormat = new AudioFormat
            {
                Bits = audioConfig.Bits,
                Channels = audioConfig.Channels,
                Format = audioConfig.Format,
                Sampling = audioConfig.Sampling,
                FrameLength = DEFAULT_FRAME_LENGTH
            };

            return audioFormat;
        }

        /// <summary>
        /// Validate runs before every write and may change the tree in place. If the tree is
        /// invalid nothing is written, but the in-memory changes remain.
        /// </summary>
        private void SaveConfig()
        {
            Logger.LogMessage("LocalConfigManager: Saving local config");

            MediaEncoderLocalConfig config = mediaEncoderLocalConfig;

            if (config == null)
            {
                Logger.LogMessage("LocalConfigManager: Local config is not initialized", LogMessageType.Warning);
                return;
            }

            // Validation happens here rather than in each setter, so a single save checks the
            // whole tree.
            config.Validate();

            if (!config.IsValid)
            {
                Logger.LogMessage("LocalConfigManager: Invalid local config - not saving", LogMessageType.Warning);

                return;
            }

            if (this.AttemptToSave(config))
            {
                return;
            }

            // do not attempt to save more
            // here, just wait some time and try again
            Thread.Sleep(500);

            this.AttemptToSave(config);
        }

        /// <summary>
        /// XmlTextWriter creates or truncates the file at Path and writes indented UTF-8 XML. Any
        /// exception, such as the file being held open elsewhere, is logged and reported as false.
        /// </summary>
        private bool AttemptToSave(MediaEncoderLocalConfig config)
        {
            try
            {
                using (XmlTextWriter fs = new XmlTextWriter(Path, Encoding.UTF8))
                {
                    fs.Formatting = Formatting.Indented;
                    configSerializer.Serialize(fs, config);
                }
            }
            catch (Exception e)
            {
                Logger.LogMessage("LocalConfigManager: Cannot save config", LogMessageType.Error, e);
                return false;
            }

            return true;
        }

        #endregion
    }
}
