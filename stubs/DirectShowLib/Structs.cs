// Stand-in for DirectShowLib's structures and enums (DirectShow is not available here): the
// fields that MediaCore reads and writes, laid out like the native structures so that format
// blocks can be marshalled as MediaCore does.
using System;
using System.Runtime.InteropServices;

namespace DirectShowLib
{
    [StructLayout(LayoutKind.Sequential)]
    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        [MarshalAs(UnmanagedType.Bool)] public bool fixedSizeSamples;
        [MarshalAs(UnmanagedType.Bool)] public bool temporalCompression;
        public int sampleSize;
        public Guid formatType;
        public IntPtr unkPtr;
        public int formatSize;
        public IntPtr formatPtr;
    }

    /// <summary>WAVEFORMATEX: 18 bytes, any codec data follows it.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public class WaveFormatEx
    {
        public short wFormatTag;
        public short nChannels;
        public int nSamplesPerSec;
        public int nAvgBytesPerSec;
        public short nBlockAlign;
        public short wBitsPerSample;
        public short cbSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DsRect
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int ImageSize;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct VideoInfoHeader
    {
        public DsRect SrcRect;
        public DsRect TargetRect;
        public int BitRate;
        public int BitErrorRate;
        public long AvgTimePerFrame;
        public BitmapInfoHeader BmiHeader;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct VideoInfoHeader2
    {
        public DsRect SrcRect;
        public DsRect TargetRect;
        public int BitRate;
        public int BitErrorRate;
        public long AvgTimePerFrame;
        public int InterlaceFlags;
        public int CopyProtectFlags;
        public int PictAspectRatioX;
        public int PictAspectRatioY;
        public int ControlFlags;
        public int Reserved2;
        public BitmapInfoHeader BmiHeader;
    }

    /// <summary>
    /// VIDEO_STREAM_CONFIG_CAPS, cut after the frame intervals MediaCore reads. A blittable class,
    /// so callers can pin it and let GetStreamCaps write into it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class VideoStreamConfigCaps
    {
        public Guid guid;
        public int VideoStandard;
        public int InputWidth;
        public int InputHeight;
        /// <summary>
        /// DirectShowLib's class has the cropping, output size, granularity and tap fields before
        /// MinFrameInterval; they are absent here, so it lies at offset 32 (16 + 3×4, aligned to
        /// 8), not where the native structure puts it.
        /// </summary>
        public long MinFrameInterval;
        public long MaxFrameInterval;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class AllocatorProperties
    {
        public int cBuffers;
        public int cbBuffer;
        public int cbAlign;
        public int cbPrefix;
    }

    /// <summary>
    /// Unlike DirectShowLib's PinInfo, no Unicode sequential layout is declared and name is no
    /// fixed 128-character field.
    /// </summary>
    public struct PinInfo
    {
        public IBaseFilter filter;
        public PinDirection dir;
        public string name;
    }

    public enum PinDirection
    {
        Input,
        Output
    }

    public enum EventCode
    {
        /// <summary>
        /// DirectShowLib defines many more event codes; only this one is here.
        /// </summary>
        Complete = 0x01
    }

    public enum VideoProcAmpProperty
    {
        Brightness,
        Contrast,
        Hue,
        Saturation,
        Sharpness,
        Gamma,
        ColorEnable,
        WhiteBalance,
        BacklightCompensation,
        Gain
    }

    [Flags]
    public enum VideoProcAmpFlags
    {
        None = 0,
        Auto = 0x0001,
        Manual = 0x0002
    }

    /// <summary>A Guid that may be null, as the DirectShow calls take it.</summary>
    public class DsGuid
    {
        private readonly Guid guid;

        public DsGuid(Guid g)
        {
            guid = g;
        }

        public static implicit operator DsGuid(Guid g)
        {
            return new DsGuid(g);
        }

        public static implicit operator Guid(DsGuid g)
        {
            return g.guid;
        }

        public override string ToString()
        {
            return guid.ToString();
        }
    }
}
