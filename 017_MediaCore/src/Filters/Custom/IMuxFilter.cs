/*
 * Declares the interfaces between a muxing filter and the muxer plugged into it. The filter takes
 * the muxer, the discard mode and GoP values. The muxer checks and adds input streams, takes an
 * output IStream, starts, stops and receives packets. Every call returns an HRESULT.
 */
using System;
using System.Runtime.InteropServices;
using DirectShowLib;
using SolbeVex.Common.Marshalling;

namespace MediaCore.Filters.Custom
{
    [Guid("F70C1C83-57EB-422f-B7D2-A461F8517FE3"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMuxFilter
    {
        [PreserveSig]
        int SetMuxer([MarshalAs(UnmanagedType.Interface)]IMuxer muxer);

        /// <summary>
        /// Without a MarshalAs attribute the bool crosses as a 4-byte Win32 BOOL; GetDiscardMode
        /// writes the current setting back through the ref.
        /// </summary>
        [PreserveSig]
        int SetDiscardMode(
            bool bDiscard);

        [PreserveSig]
        int GetDiscardMode(
            ref bool pbDiscard);

        [PreserveSig]
        int SetGoP(int gopM, int gopN);
    }

    [Guid("E04B9DBE-629B-47CC-A5CC-FB7D11869D97"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMuxer
    {
        [PreserveSig]
        int CheckInputType(
            [MarshalAs(UnmanagedType.LPStruct)]AMMediaType pmt);

        [PreserveSig]
        int AddInputStream(
            int index,
            [MarshalAs(UnmanagedType.LPStruct)]AMMediaType pmt);

        [PreserveSig]
        int AddOutputStream(
            [MarshalAs(UnmanagedType.Interface)]
            System.Runtime.InteropServices.ComTypes.IStream pStream);

        [PreserveSig]
        int Start();

        [PreserveSig]
        int Stop();

        [PreserveSig]
        int StreamPacket(
            [MarshalAs(UnmanagedType.LPStruct)]
            AMMuxInterPacket pPacket);
    }
}
