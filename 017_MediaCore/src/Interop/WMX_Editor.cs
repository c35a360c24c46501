/*
 * Declares COM bindings for creating objects through a class factory and for an editor that opens,
 * validates and creates lists, plus the CLSCTX flags that choose which server kinds activation may
 * use.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MediaCore.Interop
{
    [ComVisible(false), ComImport,
           Guid("00000001-0000-0000-C000-000000000046"),
           InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IClassFactory
    {
        /// <summary>
        /// No PreserveSig here, so a failing HRESULT is thrown as an exception; LPStruct passes
        /// riid as a pointer to the GUID, and the object arrives as an IUnknown.
        /// </summary>
        void CreateInstance(
            [MarshalAs(UnmanagedType.IUnknown)] object pUnkOuter,
            [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        [MarshalAs(UnmanagedType.IUnknown)] out object ppvObject);

        void LockServer([MarshalAs(UnmanagedType.Bool)] bool fLock);
    }

    [Guid("7DB514DE-3577-466c-8F98-F4E30716D3FC"),
           InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IWMXEditor
    {
        [PreserveSig]
        int ValidateURL(string filename);
        /// <summary>
        /// LPArray passes only a pointer to the first byte, so dataLength must carry the count;
        /// being ref, the native side may also change it.
        /// </summary>
        [PreserveSig]
        int ValidateData(string sourceFilename, [MarshalAs(UnmanagedType.LPArray)] Byte[] data, ref int dataLength);
        [PreserveSig]
        int OpenFromFile(string filename, [MarshalAs(UnmanagedType.Interface)]out IWMXList list);
        [PreserveSig]
        int OpenFromMemory(string sourceFilename, [MarshalAs(UnmanagedType.LPArray)] Byte[] data, int dataLength, [MarshalAs(UnmanagedType.Interface)]out IWMXList list);
        [PreserveSig]
        int CreateList([MarshalAs(UnmanagedType.Interface)]out IWMXList list, WMX_LIST_TYPE listType);
    }

    [Flags]
    public enum CLSCTX : uint
    {
        CLSCTX_INPROC_SERVER = 0x1,
        CLSCTX_INPROC_HANDLER = 0x2,
        CLSCTX_LOCAL_SERVER = 0x4,
        CLSCTX_INPROC_SERVER16 = 0x8,
        CLSCTX_REMOTE_SERVER = 0x10,
        CLSCTX_INPROC_HANDLER16 = 0x20,
        CLSCTX_RESERVED1 = 0x40,
        CLSCTX_RESERVED2 = 0x80,
        CLSCTX_RESERVED3 = 0x100,
        CLSCTX_RESERVED4 = 0x200,
        CLSCTX_NO_CODE_DOWNLOAD = 0x400,
        CLSCTX_RESERVED5 = 0x800,
        CLSCTX_NO_CUSTOM_MARSHAL = 0x1000,
        CLSCTX_ENABLE_CODE_DOWNLOAD = 0x2000,
        CLSCTX_NO_FAILURE_LOG = 0x4000,
        CLSCTX_DISABLE_AAA = 0x8000,
        CLSCTX_ENABLE_AAA = 0x10000,
        CLSCTX_FROM_DEFAULT_CONTEXT = 0x20000,
        /// <summary>
        /// Composite values: INPROC 3 = 0x1|0x2, SERVER 0x15 = 0x1|0x4|0x10, and ALL 0x17 = SERVER
        /// plus INPROC_HANDLER 0x2.
        /// </summary>
        CLSCTX_INPROC = 3,
        CLSCTX_SERVER = 0x15,
        CLSCTX_ALL = 0x17
    }
}
