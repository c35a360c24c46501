/*
 * Two sequential-layout classes of encoder settings, so their fields marshal in declared order;
 * the AAC variant adds a mode and a bool marshaled as one byte.
 */
using System.Runtime.InteropServices;

namespace MediaCore.Filters.Custom
{
    [StructLayout(LayoutKind.Sequential)]
    public class EncoderConfig{
        public int BitRate;
        public int SampleRate;
        public int Channels;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class AacEncoderConfig
    {
        public int BitRate;
        public int SampleRate;
        public int Channels;
        public AacMode Mode;

        [MarshalAs(UnmanagedType.I1)]
        public bool Voice;
    }
}
