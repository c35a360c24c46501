using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SolbeVex.Common.ActiveX
{
    /// <summary>
    /// Status codes passed to IBindStatusCallback.OnProgress; the numeric values must stay as they
    /// are because the native binder sends raw numbers.
    /// </summary>
    public enum BINDSTATUS : uint
    {
        //
        // Summary:
        //     Finding the resource
        BINDSTATUS_FINDINGRESOURCE = 1u,
        //
        // Summary:
        //     Connecting.
        BINDSTATUS_CONNECTING = 2u,
        //
        // Summary:
        //     Redirecting.
        BINDSTATUS_REDIRECTING = 3u,
        //
        // Summary:
        //     Beginning to download.
        BINDSTATUS_BEGINDOWNLOADDATA = 4u,
        //
        // Summary:
        //     Downloading in process.
        BINDSTATUS_DOWNLOADINGDATA = 5u,
        //
        // Summary:
        //     Finished downloading.
        BINDSTATUS_ENDDOWNLOADDATA = 6u,
        //
        // Summary:
        //     Beginning to downloading components.
        BINDSTATUS_BEGINDOWNLOADCOMPONENTS = 7u,
        //
        // Summary:
        //     Installing components.
        BINDSTATUS_INSTALLINGCOMPONENTS = 8u,
        //
        // Summary:
        //     Finished downloading components.
        BINDSTATUS_ENDDOWNLOADCOMPONENTS = 9u,
        //
        // Summary:
        //     Using a cached object.
        BINDSTATUS_USINGCACHEDCOPY = 10u,
        //
        // Summary:
        //     Preparing to send a request.
        BINDSTATUS_SENDINGREQUEST = 11u,
        //
        // Summary:
        //     A unique object id is available. Sent as IBindCtx parameter.
        BINDSTATUS_CLASSIDAVAILABLE = 12u,
        //
        // Summary:
        //     MIME type reported by the server is available.
        BINDSTATUS_MIMETYPEAVAILABLE = 13u,
        //
        // Summary:
        //     Name of the local cache location of the resource is available.
        BINDSTATUS_CACHEFILENAMEAVAILABLE = 14u,
        //
        // Summary:
        //     Start of a synchronous operation.
        BINDSTATUS_BEGINSYNCOPERATION = 15u,
        //
        // Summary:
        //     End of a synchronous operation.
        BINDSTATUS_ENDSYNCOPERATION = 16u,
        //
        // Summary:
        //     Beginning to uploading data.
        BINDSTATUS_BEGINUPLOADDATA = 17u,
        //
        // Summary:
        //     Uploading in process.
        BINDSTATUS_UPLOADINGDATA = 18u,
        //
        // Summary:
        //     Uploading complete.
        BINDSTATUS_ENDUPLOADDATA = 19u,
        //
        // Summary:
        //     Delivering Class ID of protocol handling the binding.
        BINDSTATUS_PROTOCOLCLASSID = 20u,
        //
        // Summary:
        //     Encoding refresh sent by the server.
        BINDSTATUS_ENCODING = 21u,
        //
        // Summary:
        //     Verified MIMETYPE available.
        BINDSTATUS_VERIFIEDMIMETYPEAVAILABLE = 22u,
        //
        // Summary:
        //     Delivering the class location, if non CLSID.
        BINDSTATUS_CLASSINSTALLLOCATION = 23u,
        //
        // Summary:
        //     Decoding the content.
        BINDSTATUS_DECODING = 24u,
        //
        // Summary:
        //     Loading a MIME handler. This may be used when a MIME handler asynchronously creates
        //     another downloader, and wants the old one killed.
        BINDSTATUS_LOADINGMIMEHANDLER = 25u,
        //
        // Summary:
        //     Delivering the content disposition filename.
        BINDSTATUS_CONTENTDISPOSITIONATTACH = 26u,
        //
        // Summary:
        //     Delivering the content MIME type as specified by a MIME header filter (subsequent
        //     to the first instance reporting the MIME type, which is reported with BINDSTATUS_MIMETYPEAVAILABLE).
        BINDSTATUS_FILTERREPORTMIMETYPE = 27u,
        //
        // Summary:
        //     Shim Hook - override binding and provide own CLSID. Currently NDR only.
        BINDSTATUS_CLSIDCANINSTANTIATE = 28u,
        //
        // Summary:
        //     AutoImage - notifies of IUnknown available when OLE 2 object is being handled.
        BINDSTATUS_IUNKNOWNAVAILABLE = 29u,
        //
        // Summary:
        //     Downloading via the DirectBind mechanism.
        BINDSTATUS_DIRECTBIND = 30u,
        //
        // Summary:
        //     Delivering the RawMIMEType (without unknown/text-plain upgrading).
        BINDSTATUS_RAWMIMETYPE = 31u,
        //
        // Summary:
        //     Informational message, Detecting Proxy with WPAD. DISPLAY ONLY
        BINDSTATUS_PROXYDETECTING = 32u,
        //
        // Summary:
        //     Tells us that the server supports Byte-Range requests. DISPLAY ONLY.
        BINDSTATUS_ACCEPTRANGES = 33u,
        /// <summary>
        /// These members carry no explicit value, so each is one more than the one before it,
        /// starting at 34 after BINDSTATUS_ACCEPTRANGES; inserting or reordering shifts every later
        /// code.
        /// </summary>
        BINDSTATUS_COOKIE_SENT,
        BINDSTATUS_COMPACT_POLICY_RECEIVED,
        BINDSTATUS_COOKIE_SUPPRESSED,
        BINDSTATUS_COOKIE_STATE_UNKNOWN,
        BINDSTATUS_COOKIE_STATE_ACCEPT,
        BINDSTATUS_COOKIE_STATE_REJECT,
        BINDSTATUS_COOKIE_STATE_PROMPT,
        BINDSTATUS_COOKIE_STATE_LEASH,
        BINDSTATUS_COOKIE_STATE_DOWNGRADE,
        BINDSTATUS_POLICY_HREF,
        BINDSTATUS_P3P_HEADER,
        BINDSTATUS_SESSION_COOKIE_RECEIVED,
        BINDSTATUS_PERSISTENT_COOKIE_RECEIVED,
        BINDSTATUS_SESSION_COOKIES_ALLOWED
    }

    /// <summary>
    /// GET is zero, so it cannot be tested as a flag bit, and CUSTOM (3) equals POST | PUT; compare
    /// these values for equality instead of testing bits.
    /// </summary>
    [Flags]
    public enum BINDVERB : uint
    {
        BINDVERB_GET = 0u,
        BINDVERB_POST = 1u,
        BINDVERB_PUT = 2u,
        BINDVERB_CUSTOM = 3u
    }

    /// <summary>
    /// COM callback interface; the GUID and the order of its methods define the vtable, so methods
    /// must not be reordered, added or removed.
    /// </summary>
    [ComImport]
    [Guid("79EAC9C1-BAF9-11CE-8C82-00AA004BA90B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBindStatusCallback
    {
        void OnStartBinding([In] uint dwReserved, [In][MarshalAs(UnmanagedType.Interface)] IBinding pib);

        void GetPriority(ref int pnPriority);

        void OnLowResource([In] uint reserved);

        /// <summary>
        /// ulProgress and ulProgressMax are unsigned 32-bit values; ulProgressMax may be zero when
        /// the total size is unknown, so guard any division by it.
        /// </summary>
        void OnProgress([In] uint ulProgress, [In] uint ulProgressMax, [In] BINDSTATUS ulStatusCode, [In][MarshalAs(UnmanagedType.LPWStr)] string szStatusText);

        /// <summary>
        /// The HRESULT is carried as a uint, so failure codes show up as large positive numbers
        /// rather than negatives.
        /// </summary>
        void OnStopBinding([In][MarshalAs(UnmanagedType.Error)] uint hresult, [In][MarshalAs(UnmanagedType.LPWStr)] string szError);

        void GetBindInfo(ref BINDF grfBINDF, [In][Out] ref BINDINFO pbindinfo);

        /// <summary>
        /// pFormatetc and pStgmed are passed by reference into memory the caller supplies; their
        /// field layout must match the native structures.
        /// </summary>
        void OnDataAvailable([In] uint grfBSCF, [In] uint dwSize, [In] ref FORMATETC pFormatetc, [In] ref STGMEDIUM pStgmed);

        void OnObjectAvailable([In] ref Guid riid, [In][MarshalAs(UnmanagedType.IUnknown)] object punk);
    }

    /// <summary>
    /// Pack = 4 and sequential layout must match the native structure, or fields read at the wrong
    /// offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto, Pack = 4)]
    [ComConversionLoss]
    public struct FORMATETC
    {
        public uint cfFormat;

        [ComConversionLoss]
        public IntPtr ptd;

        public uint dwAspect;

        public int lindex;

        public uint tymed;
    }

    /// <summary>
    /// GetWindow keeps its HRESULT return through PreserveSig, so failures come back as a return
    /// code instead of an exception.
    /// </summary>
    [ComImport]
    [Guid("79eac9d5-bafa-11ce-8c82-00aa004ba90b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IWindowForBindingUI
    {
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int GetWindow([In] ref Guid rguidReason, ref IntPtr phwnd);
    }

    /// <summary>
    /// As with the callback, the GUID and the method order fix the COM vtable.
    /// </summary>
    [ComImport]
    [Guid("79EAC9C0-BAF9-11CE-8C82-00AA004BA90B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBinding
    {
        void Abort();

        void Suspend();

        void Resume();

        void SetPriority([In] int nPriority);

        void GetPriority(out int pnPriority);

        /// <summary>
        /// dwReserved is passed in and out by reference and the binder may write back to it.
        /// </summary>
        void GetBindResult(out Guid pclsidProtocol, out uint pdwResult, [MarshalAs(UnmanagedType.LPWStr)] out string pszResult, [In][Out] ref uint dwReserved);
    }

    /// <summary>
    /// lpSecurityDescriptor is declared as a 32-bit uint, so it holds a full pointer only in a
    /// 32-bit process.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto, Pack = 4)]
    public struct SECURITY_ATTRIBUTES
    {
        public uint nLength;

        public uint lpSecurityDescriptor;

        public int bInheritHandle;
    }

    /// <summary>
    /// pUnkForRelease is marshalled as an IUnknown object reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto, Pack = 4)]
    [ComConversionLoss]
    public struct STGMEDIUM
    {
        public uint tymed;

        [ComConversionLoss]
        public IntPtr data;

        [MarshalAs(UnmanagedType.IUnknown)]
        public object pUnkForRelease;
    }
}
