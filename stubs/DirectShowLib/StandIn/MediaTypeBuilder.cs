// Part of the DirectShow stand-in: building, copying and reading AMMediaType format blocks
// (allocated with CoTaskMem, as DsUtils.FreeAMMediaType frees them).
using System;
using System.Runtime.InteropServices;

namespace DirectShowLib.StandIn
{
    public static class MediaTypeBuilder
    {
        /// <summary>A subtype from a four character code, e.g. "FLV4".</summary>
        public static Guid FourCC(string code)
        {
            return FourCC((byte)code[0], (byte)code[1], (byte)code[2], (byte)code[3]);
        }

        internal static Guid FourCC(byte b0, byte b1, byte b2, byte b3)
        {
            return new Guid(b0 | b1 << 8 | b2 << 16 | b3 << 24, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);
        }

        /// <summary>A media type whose format block is the structure followed by extra bytes.</summary>
        public static AMMediaType Create(Guid majorType, Guid subType, Guid formatType, object format, byte[] extra = null)
        {
            var size = Marshal.SizeOf(format);
            var extraLength = extra == null ? 0 : extra.Length;
            var mediaType = new AMMediaType
            {
                majorType = majorType,
                subType = subType,
                formatType = formatType,
                fixedSizeSamples = majorType != DirectShowLib.MediaType.Stream,
                formatSize = size + extraLength,
                formatPtr = Marshal.AllocCoTaskMem(size + extraLength)
            };
            Marshal.StructureToPtr(format, mediaType.formatPtr, false);
            if (extraLength > 0)
            {
                Marshal.Copy(extra, 0, IntPtr.Add(mediaType.formatPtr, size), extraLength);
            }

            return mediaType;
        }

        public static AMMediaType Copy(AMMediaType source)
        {
            var copy = new AMMediaType();
            CopyTo(source, copy);
            return copy;
        }

        /// <summary>Overwrites target with a copy of source, format block included.</summary>
        public static void CopyTo(AMMediaType source, AMMediaType target)
        {
            target.majorType = source.majorType;
            target.subType = source.subType;
            target.fixedSizeSamples = source.fixedSizeSamples;
            target.temporalCompression = source.temporalCompression;
            target.sampleSize = source.sampleSize;
            target.formatType = source.formatType;
            target.formatSize = source.formatSize;
            // CopyMediaType of the DirectShow base classes also copies pUnk and calls AddRef on
            // it; here unkPtr is left as target had it.
            target.formatPtr = IntPtr.Zero;
            if (source.formatSize > 0)
            {
                var block = new byte[source.formatSize];
                Marshal.Copy(source.formatPtr, block, 0, block.Length);
                target.formatPtr = Marshal.AllocCoTaskMem(block.Length);
                Marshal.Copy(block, 0, target.formatPtr, block.Length);
            }
        }

        public static T ReadFormat<T>(AMMediaType mediaType)
        {
            return (T)Marshal.PtrToStructure(mediaType.formatPtr, typeof(T));
        }

        /// <summary>The bytes that follow the format structure T.</summary>
        public static byte[] ReadExtra<T>(AMMediaType mediaType)
        {
            var size = Marshal.SizeOf(typeof(T));
            var extra = new byte[Math.Max(0, mediaType.formatSize - size)];
            if (extra.Length > 0)
            {
                Marshal.Copy(IntPtr.Add(mediaType.formatPtr, size), extra, 0, extra.Length);
            }

            return extra;
        }

        public static AMMediaType Pcm(int sampleRate, int channels, int bits)
        {
            var blockAlign = channels * bits / 8;
            var format = new WaveFormatEx
            {
                wFormatTag = 1,
                nChannels = (short)channels,
                nSamplesPerSec = sampleRate,
                nAvgBytesPerSec = sampleRate * blockAlign,
                nBlockAlign = (short)blockAlign,
                wBitsPerSample = (short)bits
            };
            var mediaType = Create(DirectShowLib.MediaType.Audio, MediaSubType.PCM, FormatType.WaveEx, format);
            mediaType.sampleSize = blockAlign;
            return mediaType;
        }

        public static AMMediaType Video(Guid subType, int width, int height, int bitCount, long avgTimePerFrame, int compression = 0)
        {
            var imageSize = width * height * bitCount / 8;
            var format = new VideoInfoHeader
            {
                AvgTimePerFrame = avgTimePerFrame,
                BitRate = (int)(imageSize * 8 * (10000000.0 / avgTimePerFrame)),
                BmiHeader = new BitmapInfoHeader
                {
                    Size = Marshal.SizeOf(typeof(BitmapInfoHeader)),
                    Width = width,
                    Height = height,
                    Planes = 1,
                    BitCount = (short)bitCount,
                    Compression = compression,
                    ImageSize = imageSize
                }
            };
            var mediaType = Create(DirectShowLib.MediaType.Video, subType, FormatType.VideoInfo, format);
            mediaType.sampleSize = imageSize;
            return mediaType;
        }
    }
}
