/*
 * Adds frame rate, width, height, aspect ratio and key-frame interval to TrackModel's shared
 * members for video tracks.
 */
using System;

namespace SolbeVex.MediaEncoder.Models.Video
{
    [Serializable]
    public class VideoTrackModel : TrackModel
    {
        public double FrameRate { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public double AspectRatio { get; set; }

        public int KeyFrameInterval { get; set; }
    }
}
