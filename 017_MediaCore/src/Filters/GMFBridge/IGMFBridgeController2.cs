/*
 * Declares a dual COM interface that extends IGMFBridgeController with calls to add streams,
 * insert or create sink and source filters, and bridge a source graph to a render graph. Each
 * method carries PreserveSig, so a failure comes back as an HRESULT int rather than an exception.
 * Declaration order fixes the slot each call goes through.
 */
namespace MediaCore.Filters.GMFBridge {
    using System;
    using System.Runtime.InteropServices;
    using DirectShowLib;

    [Guid("1CD80D64-817E-4beb-A711-A705F7CDFADB")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IGMFBridgeController2 : IGMFBridgeController {
        /// <summary>
        /// Both flags are marshalled as four-byte Win32 BOOL values, not one-byte booleans.
        /// </summary>
        [PreserveSig]
        int AddStream([In][MarshalAs(UnmanagedType.Bool)] bool bVideo, [In] eFormatType AllowedTypes, [In][MarshalAs(UnmanagedType.Bool)] bool bDiscardUnconnected);

        [PreserveSig]
        int InsertSinkFilter([In] IFilterGraph pGraph, out IBaseFilter ppFilter);

        [PreserveSig]
        int InsertSourceFilter([In] IBaseFilter pUnkSourceGraphSinkFilter, [In] IGraphBuilder pRenderGraph, out IBaseFilter ppFilter);

        [PreserveSig]
        int CreateSourceGraph([In][MarshalAs(UnmanagedType.BStr)] string strFile, [In] IFilterGraph pGraph, out IBaseFilter pSinkFilter);

        /// <summary>
        /// The filter returned through the out argument is the one BridgeGraphs and BridgeAtDiscont
        /// take as their second argument.
        /// </summary>
        [PreserveSig]
        int CreateRenderGraph([In] IBaseFilter pSourceGraphSinkFilter, [In] IGraphBuilder pRenderGraph, out IBaseFilter pRenderGraphSourceFilter);

        [PreserveSig]
        int BridgeGraphs([In] IBaseFilter pSourceGraphSinkFilter, [In] IBaseFilter pRenderGraphSourceFilter);

        [PreserveSig]
        int SetNotify([In] IntPtr hwnd, [In] int msg);

        [PreserveSig]
        int SetBufferMinimum([In] int nMillisecs);

        [PreserveSig]
        int GetSegmentTime(out double pdSeconds);

        [PreserveSig]
        int NoMoreSegments();

        [PreserveSig]
        int GetSegmentOffset(out double pdOffset);

        [PreserveSig]
        int BridgeAtDiscont([In] IBaseFilter pSourceGraphSinkFilter, [In] IBaseFilter pRenderGraphSourceFilter, [In][MarshalAs(UnmanagedType.Bool)] bool bIsDiscontinuity);
    }
}
