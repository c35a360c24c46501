using System;

namespace SolbeVex.MediaProxy.Format
{
    public enum MpegVersion
    {
        Mpeg1,
        Mpeg2,
        Mpeg25,
        Mpeg4
    }

    /// <summary>
    /// MPEG-4 audio object types (ISO 14496-3); ADTS profiles are these minus one.
    /// </summary>
    public enum AudioObjectType
    {
        Null = 0,
        AacMain = 1,
        AacLc = 2,
        AacSsr = 3,
        AacLtp = 4,
        Sbr = 5,
        AacScalable = 6,
        ErAacLc = 17,
        ErAacLd = 23,
        Ps = 29,
        Escape = 31
    }

    /// <summary>
    /// MPEG-4 audio tables: sampling frequency and channel configuration by index.
    /// </summary>
    public static class Mpeg
    {
        public static readonly int[] Frequencies = { 96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350 };

        public static readonly int[] Channels = { 0, 1, 2, 3, 4, 5, 6, 8 };

        public static int GetFrequencyIndex(int sampleRate)
        {
            return IndexOf(Frequencies, sampleRate, "sampleRate");
        }

        public static int GetChannelIndex(int channels)
        {
            return IndexOf(Channels, channels, "channels");
        }

        /// <summary>
        /// Maps a provisioned mount format ("MP3", "FLV", "AAC", "WMA9", ...) to the container its
        /// multiplexer writes, ignoring case; anything else is Unknown and passed through raw.
        /// </summary>
        public static ContainerType GetContainerType(string format)
        {
            switch ((format ?? string.Empty).ToUpperInvariant())
            {
                case "MP3":
                    return ContainerType.MP3;
                case "FLV":
                    return ContainerType.FLV;
                case "AAC":
                case "AACP":
                case "AAC+":
                    return ContainerType.AAC;
                case "WMA":
                case "WMA9":
                case "WMV":
                case "WMV9":
                case "ASF":
                    return ContainerType.ASF;
                default:
                    return ContainerType.Unknown;
            }
        }

        private static int IndexOf(int[] table, int value, string name)
        {
            int index = Array.IndexOf(table, value);
            if (index < 0)
                throw new ArgumentOutOfRangeException(name, value, "Not in the MPEG-4 audio table.");
            return index;
        }
    }
}
