using System;
using SolbeVex.Common.IO;

namespace SolbeVex.MediaProxy.Format
{
    /// <summary>
    /// The 4-byte header of an MPEG-1/2/2.5 audio frame (layers I-III), followed by a 2-byte CRC
    /// when the protection bit is clear.
    /// </summary>
    public struct MpegAudioHeader
    {
        public static readonly int MaxHeaderLength = 6;
        public static readonly byte[] SyncBytes = { 0xFF, 0xE0 };
        public static readonly byte[] SyncMask = { 0xFF, 0xE0 };

        // Kbit/s by bitrate index: MPEG-1 layers I, II, III, then MPEG-2/2.5 layer I and layers II/III.
        private static readonly int[][] Bitrates =
        {
            new[] { 0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448, 0 },
            new[] { 0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384, 0 },
            new[] { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0 },
            new[] { 0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256, 0 },
            new[] { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160, 0 }
        };

        private static readonly int[] Mpeg1Frequencies = { 44100, 48000, 32000 };

        private readonly byte[] bytes;

        public MpegAudioHeader(byte[] header)
        {
            int length = (header[1] & 0x01) == 0 ? MaxHeaderLength : 4;
            bytes = new byte[length];
            Buffer.BlockCopy(header, 0, bytes, 0, length);
        }

        public byte[] HeaderBytes
        {
            get { return bytes; }
        }

        public int HeaderLength
        {
            get { return bytes.Length; }
        }

        public MpegVersion Version
        {
            get
            {
                switch (BitReaderWriter.ReadBits(bytes, 11, 2))
                {
                    case 0: return MpegVersion.Mpeg25;
                    case 2: return MpegVersion.Mpeg2;
                    default: return MpegVersion.Mpeg1;
                }
            }
        }

        /// <summary>
        /// 1, 2 or 3.
        /// </summary>
        public int Layer
        {
            get { return 4 - BitReaderWriter.ReadBits(bytes, 13, 2); }
        }

        public bool Protected
        {
            get { return bytes.Length == MaxHeaderLength; }
        }

        /// <summary>
        /// Bits per second.
        /// </summary>
        public int Bitrate
        {
            get
            {
                int table = Version == MpegVersion.Mpeg1 ? Layer - 1 : (Layer == 1 ? 3 : 4);
                return Bitrates[table][BitReaderWriter.ReadBits(bytes, 16, 4)] * 1000;
            }
        }

        public int SampleRate
        {
            get
            {
                int rate = Mpeg1Frequencies[BitReaderWriter.ReadBits(bytes, 20, 2)];
                switch (Version)
                {
                    case MpegVersion.Mpeg2: return rate / 2;
                    case MpegVersion.Mpeg25: return rate / 4;
                    default: return rate;
                }
            }
        }

        public bool Padding
        {
            get { return BitReaderWriter.ReadBits(bytes, 22, 1) == 1; }
        }

        /// <summary>
        /// Channel mode 3 is single channel; the other modes are stereo.
        /// </summary>
        public int Channels
        {
            get { return BitReaderWriter.ReadBits(bytes, 24, 2) == 3 ? 1 : 2; }
        }

        /// <summary>
        /// Samples per channel in one frame.
        /// </summary>
        public int Samples
        {
            get
            {
                if (Layer == 1)
                    return 384;
                return Layer == 3 && Version != MpegVersion.Mpeg1 ? 576 : 1152;
            }
        }

        /// <summary>
        /// Whole frame, header included: e.g. 128 kbit/s at 44100 Hz layer III is 417 or 418 bytes.
        /// </summary>
        public int FrameLength
        {
            get
            {
                int padding = Padding ? 1 : 0;
                if (Layer == 1)
                    return (12 * Bitrate / SampleRate + padding) * 4;
                return Samples / 8 * Bitrate / SampleRate + padding;
            }
        }

        public int ContentLength
        {
            get { return FrameLength - HeaderLength; }
        }

        public TimeSpan Duration
        {
            get { return TimeSpan.FromTicks(Samples * 10000000L / SampleRate); }
        }
    }
}
