/*
 * Adds Sampling and Channels to the members every TrackModel carries, for audio tracks.
 */
using System;

namespace SolbeVex.MediaEncoder.Models.Audio
{
    [Serializable]
    public class AudioTrackModel : TrackModel
    {
        public int Sampling { get; set; }

        public int Channels { get; set; }
    }
}
