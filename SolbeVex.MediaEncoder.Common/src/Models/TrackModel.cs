using System;
using System.Runtime.Serialization;
using SolbeVex.MediaEncoder.Models.Audio;
using SolbeVex.MediaEncoder.Models.Video;

namespace SolbeVex.MediaEncoder.Models
{
    /// <summary>
    /// A track of a mount as the StationService sends it. The models are [Serializable], so their
    /// wire members are the backing fields (e.g. "&lt;Codec&gt;k__BackingField") in the default
    /// data-contract namespace of their CLR namespace.
    /// </summary>
    [Serializable]
    [KnownType(typeof(AudioTrackModel))]
    [KnownType(typeof(VideoTrackModel))]
    public abstract class TrackModel
    {
        public int TrackNumber { get; set; }

        public string Codec { get; set; }

        public int Bitrate { get; set; }

        public string DeviceName { get; set; }

        public string DeviceId { get; set; }
    }
}
