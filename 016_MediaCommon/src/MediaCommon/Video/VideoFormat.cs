using System;
using System.Runtime.Serialization;

namespace MediaCommon.Video
{
    /// <summary>
    /// A video format: frame size and rate, with the range of frame rates the device allows for
    /// it. Two formats are equal when format name, size and frame rate match.
    /// </summary>
    [DataContract]
    public class VideoFormat : MediaFormat, IEquatable<VideoFormat>
    {
        public VideoFormat()
        {
        }

        public VideoFormat(double minFrameRate, double maxFrameRate)
        {
            MinFrameRate = minFrameRate;
            MaxFrameRate = maxFrameRate;
        }

        [DataMember]
        public int Width { get; set; }

        [DataMember]
        public int Height { get; set; }

        [DataMember]
        public double FrameRate { get; set; }

        [DataMember]
        public double MinFrameRate { get; set; }

        [DataMember]
        public double MaxFrameRate { get; set; }

        public bool Equals(VideoFormat other)
        {
            return other != null && Format == other.Format && Width == other.Width &&
                   Height == other.Height && FrameRate.Equals(other.FrameRate);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as VideoFormat);
        }

        public override int GetHashCode()
        {
            return (Format ?? string.Empty).GetHashCode() ^ Width << 16 ^ Height ^ FrameRate.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("{0} {1}x{2} {3:0.##} fps", Format, Width, Height, FrameRate);
        }
    }
}
