/*
 * Converts between DirectShow media-type GUIDs and four-character or integer codes, and reads the
 * audio and video format blocks of an AMMediaType into AudioFormat and VideoFormat values. The
 * GUID helpers work on the 16-byte layout from Guid.ToByteArray. In that layout the first four
 * bytes hold the code as the little-endian Data1 field, and the remaining bytes come from the
 * shared fourCCBase array. GuidFromFourCC and GuidFromCode write the code into the first four
 * bytes of that shared array before building the Guid, so those bytes keep the last code written.
 * The two format readers check the media type, unmarshal the header at formatPtr, then copy any
 * bytes after the header into ExtraData.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using DirectShowLib;
using MediaCommon.Audio;
using MediaCommon.Video;
using MediaCore.Interop;
using SolbeVex.Common;
using Convert = System.Convert;

namespace MediaCore
{
    public static class MediaTypeHelper
    {
        /// <summary>
        /// Base GUID bytes in ToByteArray order; bytes 0..3 are overwritten with a code, and bytes
        /// 4..15 form the fixed tail that every helper reuses.
        /// </summary>
        private static readonly byte[] fourCCBase = new byte[] { 0, 0, 0, 0, 0, 0, 16, 0, 0x80, 0, 0, 0xaa, 0, 0x38, 0x9b, 0x71, };

        public static bool IsFourCC(Guid guid)
        {
            // Only bytes 5..15 are compared, so the code in bytes 0..3 and byte 4 may hold any
            // value.
            byte[] offset = guid.ToByteArray();
            for (int i = 5; i < offset.Length; i++)
            {
                if (offset[i] != fourCCBase[i])
                {
                    return false;
                }
            }
            return true;
        }

        public static Guid GuidFromFourCC(string fourCC)
        {
            byte[] fourCCBytes = Encoding.ASCII.GetBytes(fourCC);
            // The check runs on the encoded bytes, so "YUY2" passes while a three- or
            // five-character string throws.
            if (fourCCBytes.Length != 4)
            {
                throw new ArgumentException("Expected a four character code");
            }
            Array.Copy(fourCCBytes, fourCCBase, fourCCBytes.Length);
            return new Guid(fourCCBase);
        }

        public static string FourCCFromGuid(Guid guid)
        {
            var fourCCBytes = guid.ToByteArray().SubArray(0, 4);
            return Encoding.ASCII.GetString(fourCCBytes);
        }

        /// <summary> Creates a guid based upon the code + the base guid. </summary>
        /// <param name="code">An valid code. (e.g. 2130771200)</param>
        /// <returns>guid</returns>
        public static Guid GuidFromCode(int code)
        {
            // BitConverter uses machine byte order, which is little-endian like Data1 on
            // little-endian machines, so CodeFromGuid(GuidFromCode(n)) gives back n there.
            Array.Copy(BitConverter.GetBytes(code), fourCCBase, 4);
            return new Guid(fourCCBase);
        }


        public static int CodeFromGuid(Guid guid)
        {
            return BitConverter.ToInt32(guid.ToByteArray().SubArray(0, 4), 0);
        }

        public static AudioFormat GetAudioFormat(AMMediaType mediaType)
        {
            if (mediaType.majorType != MediaType.Audio)
            {
                throw new ArgumentException("MediaType must be Audio");
            }

            if (mediaType.formatType != FormatType.WaveEx)
            {
                throw new ArgumentException("FormatType must be WaveFormatEx");
            }

            // cbSize counts the extra bytes stored right after the fixed WAVEFORMATEX fields;
            // extra stays empty when it is 0.
            var waveFormat = (WaveFormatEx)Marshal.PtrToStructure(mediaType.formatPtr, typeof(WaveFormatEx));
            var size = waveFormat.cbSize;
            var extra = new byte[size];

            if (size > 0)
            {
                Marshal.Copy(new IntPtr(mediaType.formatPtr.ToInt64() + Marshal.SizeOf(typeof(WaveFormatEx))), extra, 0, size);
            }

            var format = string.Empty;

            switch ((WaveFormatTag)waveFormat.wFormatTag)
            {
                case WaveFormatTag.PCM:
                    format = "PCM";
                    break;
                case WaveFormatTag.RAW_AAC1:
                    format = "AAC";
                    break;
                case WaveFormatTag.MPEGLAYER3:
                    format = "MP3";
                    break;
                default:
                    format = DsToString.MediaSubTypeToString(mediaType.subType);
                    break;
            }

            // A bit depth of 0 is reported as 16; nAvgBytesPerSec is in bytes, so 44.1 kHz stereo
            // 16-bit PCM gives 176400 * 8 = 1411200 bit/s.
            return new AudioFormat { Format = format, Bits = waveFormat.wBitsPerSample == 0 ? 16 : waveFormat.wBitsPerSample, Sampling = waveFormat.nSamplesPerSec, Channels = waveFormat.nChannels, Bitrate = waveFormat.nAvgBytesPerSec * 8, ExtraData = extra };
        }

        public static VideoFormat GetVideoFormat(AMMediaType mediaType, double minFrameRate = 0, double maxFrameRate = 0)
        {
            if (mediaType.majorType != MediaType.Video)
            {
                throw new ArgumentException("MediaType must be Video");
            }

            int width;
            int height;
            double fps;
            int bitrate;
            int dwFormatOffset;

            // MPEG1VIDEOINFO begins with a VIDEOINFOHEADER, so both format types are read through
            // it and differ only in the offset to the extra data.
            if (mediaType.formatType == FormatType.VideoInfo || mediaType.formatType == FormatType.MpegVideo)
            {
                var vih = (VideoInfoHeader)Marshal.PtrToStructure(mediaType.formatPtr, typeof(VideoInfoHeader));
                width = vih.BmiHeader.Width;
                height = vih.BmiHeader.Height;
                // AvgTimePerFrame is in 100 ns units, so 333333 gives about 30.0 fps; a value of 0
                // gives positive infinity rather than an exception, because the division is done
                // in double.
                fps = (double)10000000 / vih.AvgTimePerFrame;
                bitrate = vih.BitRate;
                dwFormatOffset = mediaType.formatType == FormatType.VideoInfo ? Marshal.SizeOf(typeof(VideoInfoHeader)) : Marshal.SizeOf(typeof(MPEG1VideoInfo));
            }
            else if (mediaType.formatType == FormatType.VideoInfo2 || mediaType.formatType == FormatType.Mpeg2Video)
            {
                var vih2 = (VideoInfoHeader2)Marshal.PtrToStructure(mediaType.formatPtr, typeof(VideoInfoHeader2));
                width = vih2.BmiHeader.Width;
                height = vih2.BmiHeader.Height;
                fps = (double)10000000 / vih2.AvgTimePerFrame;
                bitrate = vih2.BitRate;
                dwFormatOffset = mediaType.formatType == FormatType.VideoInfo2 ? Marshal.SizeOf(typeof(VideoInfoHeader2)) : Marshal.SizeOf(typeof(MPEG2VideoInfo));
            }
            else
            {
                throw new ArgumentException("MediaType is of unknown format");
            }

            // A negative BITMAPINFOHEADER height marks a top-down image, and only the magnitude is
            // kept.
            if (width < 0)
            {
                width = -width;
            }

            if (height < 0)
            {
                height = -height;
            }

            var format = DsToString.MediaSubTypeToString(mediaType.subType);

            // If formatSize is smaller than the header, there is no extra data.
            var dwExtra = Math.Max(0, mediaType.formatSize - dwFormatOffset);
            // For example, a formatSize of 130 with an offset of 112 copies 18 bytes starting at
            // formatPtr + 112.
            var extra = new byte[dwExtra];
            if (dwExtra > 0)
            {
                Marshal.Copy(new IntPtr(mediaType.formatPtr.ToInt64() + dwFormatOffset), extra, 0, dwExtra);
            }

            // The frame-rate bounds go unchanged to the VideoFormat constructor; fps is not
            // checked against them here.
            return new VideoFormat(minFrameRate, maxFrameRate) { Format = format, Width = width, Height = height, FrameRate = fps, Bitrate = bitrate, ExtraData = extra };
        }
    }
}
