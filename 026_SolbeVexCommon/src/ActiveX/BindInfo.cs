/*
 * Managed copies of the Urlmon bind flags and the BINDINFO structure, laid out for passing to and
 * from native bind status callbacks.
 */
using System;
using System.Runtime.InteropServices;

namespace SolbeVex.Common.ActiveX
{
    /// <summary>
    /// Urlmon BINDF flags, returned through IBindStatusCallback.GetBindInfo.
    /// </summary>
    [Flags]
    public enum BINDF : uint
    {
        /// <summary>
        /// Each value is a single bit, so flags combine with bitwise or; for example,
        /// BINDF_ASYNCHRONOUS | BINDF_NO_UI gives 0x801.
        /// </summary>
        BINDF_ASYNCHRONOUS = 0x00000001,
        BINDF_ASYNCSTORAGE = 0x00000002,
        BINDF_NOPROGRESSIVERENDERING = 0x00000004,
        BINDF_OFFLINEOPERATION = 0x00000008,
        BINDF_GETNEWESTVERSION = 0x00000010,
        BINDF_NOWRITECACHE = 0x00000020,
        BINDF_NEEDFILE = 0x00000040,
        BINDF_PULLDATA = 0x00000080,
        BINDF_IGNORESECURITYPROBLEM = 0x00000100,
        BINDF_RESYNCHRONIZE = 0x00000200,
        BINDF_HYPERLINK = 0x00000400,
        BINDF_NO_UI = 0x00000800,
        BINDF_SILENTOPERATION = 0x00001000,
        BINDF_PRAGMA_NO_CACHE = 0x00002000,
        BINDF_GETCLASSOBJECT = 0x00004000,
        BINDF_FREE_THREADED = 0x00010000,
        BINDF_DIRECT_READ = 0x00020000,
        BINDF_FORMS_SUBMIT = 0x00040000,
        BINDF_GETFROMCACHE_IF_NET_FAIL = 0x00080000,
        BINDF_FROMURLMON = 0x00100000,
        BINDF_FWD_BACK = 0x00200000,
        BINDF_PREFERDEFAULTHANDLER = 0x00400000,
        BINDF_ENFORCERESTRICTED = 0x00800000
    }

    /// <summary>
    /// Urlmon BINDINFO; the layout follows the native structure, with Pack = 4 like the other
    /// structures of this file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto, Pack = 4)]
    public struct BINDINFO
    {
        /// <summary>
        /// Must hold the structure's size in bytes, as in other Win32 structures with a cbSize
        /// field; Marshal.SizeOf gives it.
        /// </summary>
        public uint cbSize;

        /// <summary>
        /// LPWStr makes this a wide-string pointer whatever CharSet says.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string szExtraInfo;

        public STGMEDIUM stgmedData;

        /// <summary>
        /// Raw bits, kept as uint rather than typed as BINDF.
        /// </summary>
        public uint grfBindInfoF;

        public BINDVERB dwBindVerb;

        /// <summary>
        /// Also forced to a wide-string pointer, like szExtraInfo.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string szCustomVerb;

        public uint cbstgmedData;

        public uint dwOptions;

        public uint dwOptionsFlags;

        public uint dwCodePage;

        public SECURITY_ATTRIBUTES securityAttributes;

        /// <summary>
        /// The interface id that goes with pUnk.
        /// </summary>
        public Guid iid;

        /// <summary>
        /// Marshaled as an IUnknown pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.IUnknown)]
        public object pUnk;

        public uint dwReserved;
    }
}
