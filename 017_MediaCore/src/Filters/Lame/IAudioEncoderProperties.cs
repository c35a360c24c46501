/*
 * Maps a COM encoder settings interface, derived from IUnknown, onto managed calls. Most members
 * are getter and setter pairs for bitrate, VBR limits, quality, sample rate, channel mode and many
 * flags, followed by calls to reset, load, save and apply settings. With ComImport and IUnknown,
 * each method's place in this list is its slot after the three IUnknown methods, so adding,
 * removing or reordering members sends calls to the wrong native function. Each member returns the
 * HRESULT as an int, and getters write their result into a ref argument that must be initialized
 * before the call.
 */
namespace MediaCore.Filters.Lame {
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security;

    [ComImport]
    [SuppressUnmanagedCodeSecurity]
    [Guid("ca7e9ef0-1cbe-11d3-8d29-00a0c94bbfee")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAudioEncoderProperties {
        /// <summary>
        /// dwEnabled and the other flag arguments are plain 32-bit ints, and the interface itself
        /// sets no range for them.
        /// </summary>
        [PreserveSig]
        int get_PESOutputEnabled(ref int dwEnabled);

        [PreserveSig]
        int set_PESOutputEnabled(int dwEnabled);

        [PreserveSig]
        int get_Bitrate(ref int dwBitrate);

        [PreserveSig]
        int set_Bitrate(int dwBitrate);

        [PreserveSig]
        int get_Variable(ref int dwVariable);

        [PreserveSig]
        int set_Variable(int dwVariable);

        [PreserveSig]
        int get_VariableMin(ref int dwmin);

        [PreserveSig]
        int set_VariableMin(int dwmin);

        [PreserveSig]
        int get_VariableMax(ref int dwmax);

        [PreserveSig]
        int set_VariableMax(int dwmax);

        [PreserveSig]
        int get_Quality(ref int dwQuality);

        [PreserveSig]
        int set_Quality(int dwQuality);

        [PreserveSig]
        int get_VariableQ(ref int dwVBRq);

        [PreserveSig]
        int set_VariableQ(int dwVBRq);

        /// <summary>
        /// Source sample rate and source channels have only getters, so this interface offers no
        /// way to set them.
        /// </summary>
        [PreserveSig]
        int get_SourceSampleRate(ref int dwSampleRate);

        [PreserveSig]
        int get_SourceChannels(ref int dwChannels);

        [PreserveSig]
        int get_SampleRate(ref int dwSampleRate);

        [PreserveSig]
        int set_SampleRate(int dwSampleRate);

        /// <summary>
        /// The ref enum marshals as its underlying 32-bit int, so native code can return a value
        /// that matches no ChannelMode member.
        /// </summary>
        [PreserveSig]
        int get_ChannelMode(ref ChannelMode channelMode);

        [PreserveSig]
        int set_ChannelMode(ChannelMode channelMode);

        [PreserveSig]
        int get_CRCFlag(ref int dwFlag);

        [PreserveSig]
        int set_CRCFlag(int dwFlag);

        [PreserveSig]
        int get_ForceMono(ref int dwFlag);

        [PreserveSig]
        int set_ForceMono(int dwFlag);

        [PreserveSig]
        int get_SetDuration(ref int dwFlag);

        [PreserveSig]
        int set_SetDuration(int dwFlag);

        [PreserveSig]
        int get_OriginalFlag(ref int dwFlag);

        [PreserveSig]
        int set_OriginalFlag(int dwFlag);

        [PreserveSig]
        int get_CopyrightFlag(ref int dwFlag);

        [PreserveSig]
        int set_CopyrightFlag(int dwFlag);

        [PreserveSig]
        int get_EnforceVBRmin(ref int dwFlag);

        [PreserveSig]
        int set_EnforceVBRmin(int dwFlag);

        [PreserveSig]
        int get_VoiceMode(ref int dwFlag);

        [PreserveSig]
        int set_VoiceMode(int dwFlag);

        [PreserveSig]
        int get_KeepAllFreq(ref int dwFlag);

        [PreserveSig]
        int set_KeepAllFreq(int dwFlag);

        [PreserveSig]
        int get_StrictISO(ref int dwFlag);

        [PreserveSig]
        int set_StrictISO(int dwFlag);

        [PreserveSig]
        int get_NoShortBlock(ref int dwDisable);

        [PreserveSig]
        int set_NoShortBlock(int dwDisable);

        [PreserveSig]
        int get_XingTag(ref int dwXingTag);

        [PreserveSig]
        int set_XingTag(int dwXingTag);

        [PreserveSig]
        int get_ForceMS(ref int dwFlag);

        [PreserveSig]
        int set_ForceMS(int dwFlag);

        [PreserveSig]
        int get_ModeFixed(ref int dwFlag);

        [PreserveSig]
        int set_ModeFixed(int dwFlag);

        /// <summary>
        /// pcBlock goes out as a pointer to the array's first byte and is copied back after the
        /// call, and pdwSize is passed by reference alongside it.
        /// </summary>
        [PreserveSig]
        int get_ParameterBlockSize([In, Out, MarshalAs(UnmanagedType.LPArray)] byte[] pcBlock, ref int pdwSize);

        /// <summary>
        /// Like the other members, this returns the HRESULT directly as its return value.
        /// Its slot position has to stay between the
        /// get_ParameterBlockSize and DefaultAudioEncoderProperties slots.
        /// </summary>
        [PreserveSig]
        int set_ParameterBlockSize([MarshalAs(UnmanagedType.LPArray)] byte[] pcBlock, int dwSize);

        [PreserveSig]
        int DefaultAudioEncoderProperties();

        [PreserveSig]
        int LoadAudioEncoderPropertiesFromRegistry();

        [PreserveSig]
        int SaveAudioEncoderPropertiesToRegistry();

        [PreserveSig]
        int InputTypeDefined();

        [PreserveSig]
        int ApplyChanges();

        /// <summary>
        /// Here the setter comes before the getter, unlike the earlier pairs. Keep this order,
        /// because it fixes both slots.
        /// </summary>
        [PreserveSig]
        int set_SampleOverlap(int dwFlag);

        [PreserveSig]
        int get_SampleOverlap(ref int dwFlag);
    }
}
