/*
 * Declares the COM class and control interface of a buffering DirectShow filter, with constants
 * for its buffer event codes. Every method keeps its HRESULT via PreserveSig, so callers must
 * check the returned int instead of catching exceptions.
 */
using System;
using System.Runtime.InteropServices;
using SolbeVex.Common.Marshalling;
using DirectShowLib;
using System.Security;

namespace MediaCore.Filters.Custom
{
    /// <summary>
    /// Because this is a ComImport class, constructing it with new creates the COM object
    /// registered under this GUID.
    /// </summary>
    [Guid("7387DCCF-50AB-45DC-9F48-48DCE1BF3609")]
    [ComImport]
    public class BufferFilter
    {
        public const int EC_BUFFER_EMPTY = 32968;
        public const int EC_BUFFER_FULL = 32969;
        public const int EC_BUFFER_OVERFLOW = 32970;
        public const int EC_BUFFER_TIME = 32971;
        public const int EC_BUFFER_LOW = 32972;
    }

    [ComImport,
    Guid("E17DDD9B-8B20-48EF-8DC4-1C8570CE0553"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    SuppressUnmanagedCodeSecurity]
    public interface IBufferFilter
    {
        [PreserveSig]
        int StartCapture();

        [PreserveSig]
        int StopCapture();

        [PreserveSig]
        int StartPlayback();

        [PreserveSig]
        int StopPlayback();

        /// <summary>
        /// TimeSpan is a struct holding one 64-bit tick count in 100-nanosecond units, and it is
        /// passed by value in that form.
        /// </summary>
        [PreserveSig]
        int SetMinBufferTime(TimeSpan minBufferTime);

        [PreserveSig]
        int SetMaxBufferTime(TimeSpan maxBufferTime);

        [PreserveSig]
        int SetLowBufferTime(TimeSpan lowBufferTime);

        [PreserveSig]
        int EnableBufferEvents(
            [MarshalAs(UnmanagedType.Bool)]
            bool empty,
            [MarshalAs(UnmanagedType.Bool)]
            bool low,
            [MarshalAs(UnmanagedType.Bool)]
            bool full);

        [PreserveSig]
        int GetBufferTime(ref TimeSpan bufferTime);

        [PreserveSig]
        int DumpBuffer(TimeSpan dumpTime);

        /// <summary>
        /// The context object goes through ObjectToIntPtrMarshaler to reach native code as a
        /// pointer.
        /// </summary>
        [PreserveSig]
        int ScheduleEvent(
            TimeSpan delayTime,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(ObjectToIntPtrMarshaler))]
            object context);
    }
}
