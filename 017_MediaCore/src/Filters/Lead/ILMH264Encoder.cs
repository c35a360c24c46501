/*
 * Declares a dual COM interface for an H.264 encoder's settings, mostly get_ and put_ pairs for
 * quality, frame intervals, symbol mode, frame rate, rate control, bitrate, speed, threads, output
 * format and RTP packet fields, together with the enums those members take. Getters write into ref
 * arguments, and each method returns the HRESULT as an int. Several enums add alias members that
 * share a value with an earlier member, so a switch can name only one of them for each value.
 */
namespace MediaCore.Filters.Lead {
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [Guid("E2B7DF7C-38C5-11D5-91F6-00104BDB8FF9")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILMH264Encoder {
        [PreserveSig]
        int get_QualityFactor(ref int pQualityFactor);

        [PreserveSig]
        int put_QualityFactor(int QualityFactor);

        [PreserveSig]
        int get_IFrameInterval(ref int pIFrameInterval);

        [PreserveSig]
        int put_IFrameInterval(int IFrameInterval);

        [PreserveSig]
        int get_PFrameInterval(ref int pPFrameInterval);

        [PreserveSig]
        int put_PFrameInterval(int PFrameInterval);

        [PreserveSig]
        int get_SymbolMode(ref H264SYMBOLMODE pSymbolMode);

        [PreserveSig]
        int put_SymbolMode(H264SYMBOLMODE SymbolMode);

        /// <summary>
        /// The frame rate crosses as a 32-bit float, so fractional rates can be passed.
        /// </summary>
        [PreserveSig]
        int get_FrameRate(ref float pFrameRate);

        [PreserveSig]
        int put_FrameRate(float FrameRate);

        /// <summary>
        /// The bools in this interface marshal as two-byte VARIANT_BOOL values, where true is -1.
        /// </summary>
        [PreserveSig]
        int get_EnableRateControl([MarshalAs(UnmanagedType.VariantBool)] ref bool pEnableRateControl);

        [PreserveSig]
        int put_EnableRateControl([MarshalAs(UnmanagedType.VariantBool)] bool EnableRateControl);

        [PreserveSig]
        int get_BitRate(ref int pBitRate);

        [PreserveSig]
        int put_BitRate(int BitRate);

        [PreserveSig]
        int get_EncodingSpeed(ref H264ENCODINGSPEED pSpeed);

        [PreserveSig]
        int put_EncodingSpeed(H264ENCODINGSPEED Speed);

        [PreserveSig]
        int get_EncodingThreads(ref H264ENCODINGTHREADS pThreads);

        [PreserveSig]
        int put_EncodingThreads(H264ENCODINGTHREADS Threads);

        [PreserveSig]
        int get_OutputFormat(ref H264OUTPUTFORMAT pFormat);

        [PreserveSig]
        int put_OutputFormat(H264OUTPUTFORMAT Format);

        [PreserveSig]
        int get_EnableSuperCompression([MarshalAs(UnmanagedType.VariantBool)] ref bool bSuperCompression);

        [PreserveSig]
        int put_EnableSuperCompression([MarshalAs(UnmanagedType.VariantBool)] bool bSuperCompression);

        /// <summary>
        /// The file name comes back as a BSTR, which the marshaller turns into the ref string.
        /// </summary>
        [PreserveSig]
        int get_TimeQualityFactorFileName([MarshalAs(UnmanagedType.BStr)] ref string pFileName);

        [PreserveSig]
        int put_TimeQualityFactorFileName([MarshalAs(UnmanagedType.BStr)] string FileName);

        [PreserveSig]
        int WriteToRegistry();

        [PreserveSig]
        int get_RestrictAvailableOutputFormats(ref H264RESTRICTFORMATS pRestictFormats);

        [PreserveSig]
        int put_RestrictAvailableOutputFormats(H264RESTRICTFORMATS RestrictFormats);

        [PreserveSig]
        int SetNextFrameAsKey();

        /// <summary>
        /// H264APILEVEL has a single member, with value 0.
        /// </summary>
        [PreserveSig]
        int ResetToDefaults(H264APILEVEL ApiLevel);

        [PreserveSig]
        int get_IFrameIntervalUnit(ref H264FRAMEINTERVALUNIT pUnit);

        [PreserveSig]
        int put_IFrameIntervalUnit(H264FRAMEINTERVALUNIT Unit);

        [PreserveSig]
        int get_MaxRtpPacketLength(ref int pMaxLength);

        [PreserveSig]
        int put_MaxRtpPacketLength(int MaxLength);

        [PreserveSig]
        int get_RtpPayloadType(ref int pPayloadType);

        [PreserveSig]
        int put_RtpPayloadType(int PayloadType);

        [PreserveSig]
        int get_RtpSynchronizationSourceIdentifier(ref int pSSRC);

        [PreserveSig]
        int put_RtpSynchronizationSourceIdentifier(int SSRC);
    }

    public enum H264APILEVEL {
        H264_APILEVEL_1
    }

    /// <summary>
    /// Numbering starts at 1, so default(H264ENCODINGSPEED), which is 0, names no member. Give a
    /// ref argument a real member before passing it.
    /// </summary>
    public enum H264ENCODINGSPEED {
        H264SPEED_1 = 1,

        H264SPEED_2,

        H264SPEED_3,

        H264SPEED_4
    }

    /// <summary>
    /// H264THREAD_AUTO is 0, and each H264THREAD_n equals n, up to 16.
    /// </summary>
    public enum H264ENCODINGTHREADS {
        H264THREAD_AUTO,

        H264THREAD_1,

        H264THREAD_2,

        H264THREAD_3,

        H264THREAD_4,

        H264THREAD_5,

        H264THREAD_6,

        H264THREAD_7,

        H264THREAD_8,

        H264THREAD_9,

        H264THREAD_10,

        H264THREAD_11,

        H264THREAD_12,

        H264THREAD_13,

        H264THREAD_14,

        H264THREAD_15,

        H264THREAD_16,

        // The names the Media Encoder (028) uses.
        H264ENCODINGTHREADS_NO = H264THREAD_1
    }

    public enum H264FRAMEINTERVALUNIT {
        H264INTERVALUNIT_PFRAME,

        H264INTERVALUNIT_FRAME,

        // The Media Encoder (028) counts the I frame interval in milliseconds.
        H264FRAMEINTERVALUNIT_MILLISECONDS
    }

    /// <summary>
    /// Values run from 0 for H264FORMAT_AUTO to 9 for H264FORMAT_MAIN_RTP, and the two aliases
    /// below reuse 7 and 2.
    /// </summary>
    public enum H264OUTPUTFORMAT {
        H264FORMAT_AUTO,

        H264FORMAT_STANDARD_H264,

        H264FORMAT_STANDARD_AVC1,

        H264FORMAT_LEAD,

        H264FORMAT_IPOD,

        H264FORMAT_PSP,

        H264FORMAT_BASELINE_H264,

        H264FORMAT_BASELINE_AVC1,

        H264FORMAT_BASELINE_RTP,

        H264FORMAT_MAIN_RTP,

        // The names the Media Encoder (028) uses.
        H264OUTPUTFORMAT_BASELINE = H264FORMAT_BASELINE_AVC1,

        H264OUTPUTFORMAT_MAIN = H264FORMAT_STANDARD_AVC1
    }

    /// <summary>
    /// H264RESTRICTFORMATS_RESTRICT is 1, the same value as H264RESTRICTFORMATS_AVC1, so
    /// Enum.ToString may print either name.
    /// </summary>
    public enum H264RESTRICTFORMATS {
        H264FRESTRICTFORMATS_NONE,

        H264RESTRICTFORMATS_AVC1,

        H264RESTRICTFORMATS_RESTRICT = H264RESTRICTFORMATS_AVC1
    }

    /// <summary>
    /// The aliases give CAVLC and CABAC the values 0 and 1 again, so the old and new names can be
    /// used interchangeably.
    /// </summary>
    public enum H264SYMBOLMODE {
        H264SYMBOL_CAVLC,

        H264SYMBOL_CABAC,

        H264SYMBOLMODE_VLC = H264SYMBOL_CAVLC,

        H264SYMBOLMODE_CABAC = H264SYMBOL_CABAC
    }

    /// <summary>
    /// Each value is a separate bit, so LOCK_COMPUTER | LOCK_APP_PATH gives 5 and keeps both. The
    /// enum has no Flags attribute, so ToString shows such a combined value as a plain number.
    /// </summary>
    public enum LockFlagsConstants2 {
        LOCK_COMPUTER = 1,

        LOCK_APP = 2,

        LOCK_APP_PATH = 4
    }
}
