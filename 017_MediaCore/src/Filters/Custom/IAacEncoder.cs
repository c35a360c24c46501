/*
 * Declares the AAC encoder filter interface for reading and writing an AacEncoderConfig, plus the
 * encoder modes. The enum values follow declaration order, from AAC_LC as 0 to AAC_MPS_SXPRO as 5.
 */
using System;
using System.Runtime.InteropServices;

namespace MediaCore.Filters.Custom
{
    public enum AacMode
    {
        AAC_LC,
        HE_AAC_V1,
        HE_AAC_V2,
        AAC_MPS,
        AAC_MPS_SBR,
        AAC_MPS_SXPRO
    }

    [Guid("5A67E25C-90C3-4825-8A71-F3B24057D57E"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAacEncoder
    {
        [PreserveSig]
        int GetConfig(
            [In, Out, MarshalAs(UnmanagedType.LPStruct)]
            AacEncoderConfig config);

        [PreserveSig]
        int SetConfig(
            [MarshalAs(UnmanagedType.LPStruct)]
            AacEncoderConfig config);
    }
}
