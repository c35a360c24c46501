/*
 * Lets a filter receive a COM IStream; SetStream returns an HRESULT instead of throwing.
 */
using System;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices;

namespace MediaCore.Filters.Custom
{
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("A0608ED4-AE93-4fd8-8744-48BDF13F0C5D")]
    public interface IStreamFilter
    {
        [PreserveSig]
        int SetStream([MarshalAs(UnmanagedType.Interface)]IStream stream);
    }
}
