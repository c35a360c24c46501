using System;
using System.Runtime.Serialization;

namespace MediaCommon.Audio
{
    /// <summary>
    /// An audio format: sample rate, bits per sample and channels. Two formats are equal when
    /// these and the format name match; the frame length (the length of one capture buffer) and
    /// the codec data do not count.
    /// </summary>
    [DataContract]
    public class AudioFormat : MediaFormat, IEquatable<AudioFormat>
    {
        [DataMember]
        public int Bits { get; set; }

        [DataMember]
        public int Sampling { get; set; }

        [DataMember]
        public int Channels { get; set; }

        [DataMember]
        public TimeSpan FrameLength { get; set; }

        public bool Equals(AudioFormat other)
        {
            return other != null && Format == other.Format && Bits == other.Bits &&
                   Sampling == other.Sampling && Channels == other.Channels;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as AudioFormat);
        }

        public override int GetHashCode()
        {
            return (Format ?? string.Empty).GetHashCode() ^ Bits ^ Sampling << 4 ^ Channels << 24;
        }

        public override string ToString()
        {
            return string.Format("{0} {1} Hz {2} bit {3} ch", Format, Sampling, Bits, Channels);
        }
    }
}
