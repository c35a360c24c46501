using System;
using System.Runtime.InteropServices;

namespace MediaCore.Filters.Custom
{
    /// <summary>
    /// One sample of an input stream as the mux filter hands it to its IMuxer: the stream's
    /// index, its times in 100 ns units, whether it is a sync point (key frame) and its data,
    /// valid only during the StreamPacket call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class AMMuxInterPacket
    {
        public int StreamIndex;
        public long StartTime;
        public long EndTime;
        [MarshalAs(UnmanagedType.Bool)]
        public bool SyncPoint;
        public IntPtr Data;
        public int DataLength;
    }
}
