/*
 * Declares the Omnia processor filter interface: enable state, availability, and presets read by
 * index or set by name, all returning HRESULTs.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace MediaCore.Filters.Custom
{
    [Guid("F01DEC89-2566-4B32-A553-B56C73D67D3D"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOmniaProcessorFilter 
    {
        [PreserveSig]
        Int32 SetEnabled(bool bEnabled);

        [PreserveSig]
        Int32 GetEnabled(ref bool pbEnabled);

        /// <summary>
        /// Names are ANSI strings written into the caller's StringBuilder, with cbName giving the
        /// buffer size.
        /// </summary>
        [PreserveSig]
        Int32 GetPresetName(Int32 presetIndex, [MarshalAs(UnmanagedType.LPStr)]StringBuilder szName, Int32 cbName);

        [PreserveSig]
        Int32 SetPreset([MarshalAs(UnmanagedType.LPStr)]String szName);

        [PreserveSig]
        Int32 GetActivePresetName([MarshalAs(UnmanagedType.LPStr)]StringBuilder szName, Int32 cbName);

        [PreserveSig]
        Int32 GetAvailable(ref bool pbAvailable);
    }
}
