/*
 * Defines the XML-serialized media settings of a provisioned mount: volume normalization, audio
 * level alarms, audio tracks and the media block that lists the tracks. Each type stores the
 * outcome of its last Validate call in a private flag that IsValid returns, so IsValid stays false
 * until Validate has run. Validation runs top-down: MediaConfig.Validate calls Validate on each
 * track, and a track that passes has its codec upper-cased in place. Each == operator returns true
 * on reference identity and false if either side is null. Otherwise it calls Equals, which
 * compares the serialized fields.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using SolbeVex.Common.Collections;

namespace SolbeVex.MediaEncoder.Config.Provisioning
{
    [Serializable]
    public class VolumeNormalizationConfig
    {
        private bool isValid;

        [XmlAttribute("enabled")]
        public bool Enabled { get; set; }

        [XmlAttribute("method")]
        public string Method { get; set; }

        [XmlAttribute("level")]
        public double Level { get; set; }

        public bool IsValid 
        { 
            get 
            { 
                return isValid; 
            } 
        }

        /// <summary>
        /// Disabled normalization is always valid. When it is enabled, Method must differ from the
        /// empty string and Level must be zero or negative. With Method "r128", Level -23.0 passes
        /// and Level 1.5 fails.
        /// </summary>
        public bool Validate()
        {
            isValid = !Enabled || (Method != string.Empty && Level <= 0.0);
            return isValid;
        }

        /// <summary>
        /// Only the three serialized attributes are compared; the cached validity flag is not part
        /// of equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            
            var other = obj as VolumeNormalizationConfig;
            if (ReferenceEquals(null, other)) return false;

            return Enabled == other.Enabled &&
                   Method == other.Method &&
                   Level == other.Level;
        }

        /// <summary>
        /// The null checks use ReferenceEquals rather than ==, because == on these operands would
        /// call this operator again.
        /// </summary>
        public static bool operator ==(VolumeNormalizationConfig x, VolumeNormalizationConfig y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }
            if (ReferenceEquals(x, null) || ReferenceEquals(y, null))
            {
                return false;
            }
            return x.Equals(y);
        }

        public static bool operator !=(VolumeNormalizationConfig x, VolumeNormalizationConfig y)
        {
            return !(x == y);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    [Serializable]
    public class AudioLevelConfig
    {
        private bool isValid;

        [XmlElement("deadair-enable")]
        public bool DeadairEnable { get; set; }

        [XmlElement("deadair-power")]
        public double DeadairPower { get; set; }

        [XmlElement("lowlevel-enable")]
        public bool LowlevelEnable { get; set; }

        [XmlElement("lowlevel-power")]
        public double LowlevelPower { get; set; }

        [XmlElement("clipping-enable")]
        public bool ClippingEnable { get; set; }

        [XmlElement("clipping-power")]
        public double ClippingPower { get; set; }

        [XmlElement("alert-timeout")]
        public int AlertTimeout { get; set; }

        [XmlElement("injection-enable")]
        public bool InjectionEnable { get; set; }

        [XmlElement("injection-samples-perpacket")]
        public int InjectionSamplesPerPacket { get; set; }

        [XmlElement("injection-packet-ms")]
        public int InjectionPacketMS { get; set; }

        public bool IsValid 
        { 
            get 
            { 
                return isValid; 
            } 
        }

        /// <summary>
        /// Only the dead-air and low-level powers are checked, and both must be strictly positive.
        /// The enable flags, clipping power, timeout and injection values do not affect the result.
        /// </summary>
        public bool Validate()
        {
            isValid = false;
            if (DeadairPower > 0.0 && LowlevelPower > 0.0) isValid = true;
            return isValid;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            
            var other = obj as AudioLevelConfig;
            if (ReferenceEquals(null, other)) return false;

            return
                DeadairEnable == other.DeadairEnable &&
                DeadairPower == other.DeadairPower &&
                LowlevelEnable == other.LowlevelEnable &&
                LowlevelPower == other.LowlevelPower &&
                ClippingEnable == other.ClippingEnable &&
                ClippingPower == other.ClippingPower &&
                AlertTimeout == other.AlertTimeout &&
                InjectionEnable == other.InjectionEnable &&
                InjectionSamplesPerPacket == other.InjectionSamplesPerPacket &&
                InjectionPacketMS == other.InjectionPacketMS;
        }

        public static bool operator ==(AudioLevelConfig x, AudioLevelConfig y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (ReferenceEquals(x, null) || ReferenceEquals(y, null))
            {
                return false;
            }

            return x.Equals(y);
        }

        public static bool operator !=(AudioLevelConfig x, AudioLevelConfig y)
        {
            return !(x == y);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    [Serializable]
    public class AudioTrackConfig : TrackConfig
    {
        [XmlElement("sampling")]
        public int Sampling { get; set; }

        [XmlElement("channels")]
        public int Channels { get; set; }

        /// <summary>
        /// Codec must be non-empty, and bitrate, sampling rate and channel count must all be
        /// positive. On success the codec is upper-cased in place, so "aac" becomes "AAC" and later
        /// equality checks compare the upper-cased form.
        /// </summary>
        public override bool Validate()
        {
            if (string.IsNullOrEmpty(Codec) || Bitrate <= 0 || Sampling <= 0 || Channels <= 0)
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
            if (ReferenceEquals(null, obj)) return false;
            
            var other = obj as AudioTrackConfig;
            if (ReferenceEquals(null, other)) return false;

            // Track properties are compared through Collection.Equals. A VideoTrackConfig never
            // equals an AudioTrackConfig, because the cast above yields null for it.
            return TrackNumber == other.TrackNumber &&
                   Codec == other.Codec &&
                   Bitrate == other.Bitrate &&
                   Sampling == other.Sampling &&
                   Channels == other.Channels &&
                   Collection.Equals(Properties, other.Properties);
        }

        public static bool operator ==(AudioTrackConfig x, AudioTrackConfig y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (ReferenceEquals(x, null) || ReferenceEquals(y, null))
            {
                return false;
            }

            return x.Equals(y);
        }

        public static bool operator !=(AudioTrackConfig x, AudioTrackConfig y)
        {
            return !(x == y);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    [Serializable]
    public class MediaConfig
    {
        private bool isValid;

        public MediaConfig()
        {
            Tracks = new List<TrackConfig>();
        }

        [XmlElement("format")]
        public string Format { get; set; }

        [XmlElement("cuepoint-type")]
        public string CuePointType { get; set; }

        /// <summary>
        /// The element name picks the concrete track type during deserialization: audio-track
        /// becomes AudioTrackConfig and video-track becomes VideoTrackConfig.
        /// </summary>
        [XmlArray("tracks")]
        [XmlArrayItem("audio-track", typeof(AudioTrackConfig))]
        [XmlArrayItem("video-track", typeof(VideoTrackConfig))]
        public List<TrackConfig> Tracks { get; set; }

        public bool IsValid
        {
            get
            {
                return isValid;
            }
        }

        /// <summary>
        /// Format must be non-empty, and then the tracks are validated in order. The first failing
        /// track ends the loop with false, and tracks checked before it keep their upper-cased
        /// codecs. An empty track list passes.
        /// </summary>
        public bool Validate()
        {
            isValid = false;
            if (string.IsNullOrEmpty(Format) || Tracks.Count < 0)
            {
                isValid = false;
                return isValid;
            }

            foreach (TrackConfig theTrack in Tracks)
            {
                if (!theTrack.Validate())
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
            if (ReferenceEquals(null, obj)) return false;

            var other = obj as MediaConfig;
            if (ReferenceEquals(null, other)) return false;

            // The track lists are compared with Collection.Equals.
            return Format == other.Format &&
                   CuePointType == other.CuePointType &&
                   Collection.Equals(Tracks, other.Tracks);
        }

        public static bool operator ==(MediaConfig x, MediaConfig y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (ReferenceEquals(x, null) || ReferenceEquals(y, null))
            {
                return false;
            }

            return x.Equals(y);
        }

        public static bool operator !=(MediaConfig x, MediaConfig y)
        {
            return !(x == y);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
