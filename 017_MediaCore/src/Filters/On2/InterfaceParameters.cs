/*
 * Declares COM interface bindings for volume, resize, frame rate and resample settings, and an
 * interface of bitrate, key-frame and buffer settings, plus the profile enum that interface takes.
 * Each interface is IUnknown-based and marked PreserveSig throughout, so every call returns the
 * native HRESULT as an int instead of throwing, and callers must check it themselves. Getters
 * write through ref parameters, so C# requires callers to initialize the variable before passing
 * it. Member order in each interface fixes its vtable slots, so members must not be reordered.
 */
using System;
using System.Runtime.InteropServices;

namespace MediaCore.Filters.On2
{
    /// <summary>
    /// Members take the implicit values 0 and 1, so inserting or reordering members changes the
    /// numbers sent to the native side.
    /// </summary>
    public enum ProfileType
    {
        ProfileVP6E,
        ProfileVP6S
    };

    [Guid("BABA60E3-0CA2-44C6-808C-A15A61925E1A"),
           InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVolumeControl
    {
        /// <summary>
        /// Values are ushort, limited to 0 to 65535; out means the caller need not initialize
        /// volume.
        /// </summary>
        [PreserveSig]
        int GetVolume([Out]out ushort volume);
        [PreserveSig]
        int SetVolume([In] ushort volume);
        [PreserveSig]
        int GetLevel([Out] out ushort level);
    }

    [Guid("52215116-CE27-11DA-97B3-00508DEF94A4"),
           InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IResize
    {
        /// <summary>
        /// Both dimensions are ref, so the native side can read the caller's initial values as well
        /// as overwrite them; pass initialized variables.
        /// </summary>
        [PreserveSig]
        int get_input_size(ref int pw, ref int ph);
        [PreserveSig]
        int get_size(ref int pw, ref int ph);
        [PreserveSig]
        int set_size(int w, int h);
        /// <summary>
        /// Plain bool here uses the interop default for interface methods, whereas IResample pins
        /// its flags to one byte with I1.
        /// </summary>
        [PreserveSig]
        int get_preserve_aspect_ratio(ref bool preserve);
        [PreserveSig]
        int set_preserve_aspect_ratio(bool preserve);
    }

    [Guid("31F9A268-BE72-11DA-97A3-00508DEF94A4"),
           InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFrameRate
    {
        /// <summary>
        /// TimeSpan holds one 64-bit count of 100-nanosecond ticks, and that count is what crosses
        /// the boundary; for instance 40 ms is 400000 ticks.
        /// </summary>
        [PreserveSig]
        int get_framerate_default(ref TimeSpan pt);
        [PreserveSig]
        int get_framerate(ref TimeSpan pt);
        [PreserveSig]
        int set_framerate(TimeSpan t);
    }

    [Guid("1A007D67-8695-4d18-802B-43B3E8C6DDAE"),
           InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IResample
    {
        /// <summary>
        /// MarshalAs I1 sends each Boolean as a single byte, so the native signature has to use
        /// one-byte types here; sample is a plain 32-bit int.
        /// </summary>
        [PreserveSig]
        int get_settings(ref int sample, [MarshalAs(UnmanagedType.I1)] ref Boolean stereo, [MarshalAs(UnmanagedType.I1)] ref Boolean quality);
        [PreserveSig]
        int set_settings(int sample, [MarshalAs(UnmanagedType.I1)] Boolean stereo, [MarshalAs(UnmanagedType.I1)] Boolean quality);
    }

    /// <summary>
    /// Setters come first, then getters, then the key-frame interval and profile pairs; because COM
    /// binds by slot, new members must go at the end.
    /// </summary>
    [Guid("7341AC4C-D209-471b-ACF7-E25D0E33C4B8"),
           InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVP62Flash8E3
    {
        [PreserveSig]
        int set_Default(int value, int bitrate);
        [PreserveSig]
        int set_Key(int value);
        [PreserveSig]
        int set_Flip(bool bFlip);        
        [PreserveSig]
        int set_AlphaOn(bool bAlpha);
        [PreserveSig]
        int set_AlphaPercentBitRate(int Percent);        
        [PreserveSig]
        int set_TargetBitRate(int TargetBitRate);        
        [PreserveSig]
        int set_QuantizerMax(int QuantizerMax);        
        [PreserveSig]
        int set_KeyFrameDataTarget(int KeyFrameDataTarget);
        /// <summary>
        /// Switches such as AutoKeyFrameEnabled, AllowDF and TwoPassVBREnabled travel as int, not
        /// bool, unlike set_Flip and set_AlphaOn.
        /// </summary>
        [PreserveSig]
        int set_AutoKeyFrameEnabled(int AutoKeyFrameEnabled);
        [PreserveSig]
        int set_AutoKeyFrameThreshold(int AutoKeyFrameThreshold);
        [PreserveSig]
        int set_MinimumDistanceToKeyFrame(int MinimumDistanceToKeyFrame);
        [PreserveSig]
        int set_ForceKeyFrameEvery(int ForceKeyFrameEvery);
        [PreserveSig]
        int set_NoiseSensitivity(int NoiseSensitivity);
        [PreserveSig]
        int set_AllowDF(int AllowDF);
        [PreserveSig]
        int set_Speed(int Speed);
        [PreserveSig]
        int set_FixedQ(int FixedQ);
        [PreserveSig]
        int set_StartingBufferLevel(int StartingBufferLevel);
        [PreserveSig]
        int set_OptimalBufferLevel(int OptimalBufferLevel);
        [PreserveSig]
        int set_DropFramesWaterMark(int DropFramesWaterMark);
        [PreserveSig]
        int set_ErrorResilientMode(int ErrorResilientMode);
        [PreserveSig]
        int set_BestAllowedQ(int BestAllowedQ);
        [PreserveSig]
        int set_UnderShootPct(int UnderShootPct);
        [PreserveSig]
        int set_MaxAllowedDatarate(int MaxAllowedDatarate);
        [PreserveSig]
        int set_MaximumBufferLevel(int MaximumBufferLevel);
        [PreserveSig]
        int set_TwoPassVBREnabled(int TwoPassVBREnabled);
        [PreserveSig]
        int set_TwoPassVBRBias(int TwoPassVBRBias);
        [PreserveSig]
        int set_TwoPassVBRMaxSection(int TwoPassVBRMaxSection);
        [PreserveSig]
        int set_TwoPassVBRMinSection(int TwoPassVBRMinSection);
        [PreserveSig]
        int set_Mode(int Mode);
        [PreserveSig]
        int set_EndUsage(int EndUsage);
        [PreserveSig]
        int set_Sharpness(int Sharpness);
        /// <summary>
        /// Without MarshalAs the path is marshaled as a BSTR, the COM interop default for strings.
        /// </summary>
        [PreserveSig]
        int set_FirstPassFile(string FirstPassFile);
        [PreserveSig]
        int set_DeleteFirstPassFile(int DeleteFirstPassFile);

        /// <summary>
        /// Each getter fills a ref parameter that the caller must initialize first, and the
        /// returned HRESULT has to be checked before using the value.
        /// </summary>
        [PreserveSig]
        int get_AlphaEdit(ref bool pbAlphaEnabled);
        [PreserveSig]
        int get_AlphaOn(ref bool pbAlpha);
        [PreserveSig]
        int get_Flip(ref bool pbFlip);
        [PreserveSig]
        int get_FlipEnabled(ref bool pbFlipEnabled);
        [PreserveSig]
        int get_CurrentFrame(ref int currentFrame);
        /// <summary>
        /// Rate readings come back as double, unlike the int settings around them.
        /// </summary>
        [PreserveSig]
        int get_CurrentBitRate(ref double currentBitRate);
        [PreserveSig]
        int get_CurrentFrameRate(ref double currentFrameRate);
        [PreserveSig]
        int get_AlphaPercentBitRate(ref int Percent);
        [PreserveSig]
        int get_TargetBitRate(ref int TargetBitRate);
        [PreserveSig]
        int get_QuantizerMax(ref int QuantizerMax);
        [PreserveSig]
        int get_KeyFrameDataTarget(ref int KeyFrameDataTarget);
        [PreserveSig]
        int get_AutoKeyFrameEnabled(ref int AutoKeyFrameEnabled);
        [PreserveSig]
        int get_AutoKeyFrameThreshold(ref int AutoKeyFrameThreshold);
        [PreserveSig]
        int get_MinimumDistanceToKeyFrame(ref int MinimumDistanceToKeyFrame);
        [PreserveSig]
        int get_ForceKeyFrameEvery(ref int ForceKeyFrameEvery);
        [PreserveSig]
        int get_NoiseSensitivity(ref int NoiseSensitivity);
        [PreserveSig]
        int get_AllowDF(ref int AllowDF);
        [PreserveSig]
        int get_Speed(ref int Speed);
        [PreserveSig]
        int get_FixedQ(ref int FixedQ);
        [PreserveSig]
        int get_StartingBufferLevel(ref int StartingBufferLevel);
        [PreserveSig]
        int get_OptimalBufferLevel(ref int OptimalBufferLevel);
        [PreserveSig]
        int get_DropFramesWaterMark(ref int DropFramesWaterMark);
        [PreserveSig]
        int get_ErrorResilientMode(ref int ErrorResilientMode);
        [PreserveSig]
        int get_BestAllowedQ(ref int BestAllowedQ);
        [PreserveSig]
        int get_UnderShootPct(ref int UnderShootPct);
        [PreserveSig]
        int get_MaxAllowedDatarate(ref int MaxAllowedDatarate);
        [PreserveSig]
        int get_MaximumBufferLevel(ref int MaximumBufferLevel);
        [PreserveSig]
        int get_TwoPassVBREnabled(ref int TwoPassVBREnabled);
        [PreserveSig]
        int get_TwoPassVBRBias(ref int TwoPassVBRBias);
        [PreserveSig]
        int get_TwoPassVBRMaxSection(ref int TwoPassVBRMaxSection);
        [PreserveSig]
        int get_TwoPassVBRMinSection(ref int TwoPassVBRMinSection);
        [PreserveSig]
        int get_Mode(ref int Mode);
        [PreserveSig]
        int get_EndUsage(ref int EndUsage);
        [PreserveSig]
        int get_Sharpness(ref int Sharpness);
        /// <summary>
        /// A ref string lets the native side read the caller's BSTR and replace it with its own.
        /// </summary>
        [PreserveSig]
        int get_FirstPassFile(ref string FirstPassFile);
        [PreserveSig]
        int get_DeleteFirstPassFile(ref int DeleteFirstPassFile);
        [PreserveSig]
        int get_Similarity(ref int similarity);
        [PreserveSig]
        int get_lastTimeEncoded(ref TimeSpan lastTimeEncoded);
        /// <summary>
        /// The unit exists only in the parameter name; the binding passes a bare int.
        /// </summary>
        [PreserveSig]
        int set_KeyFrameInterval(int milliseconds);
        [PreserveSig]
        int get_KeyFrameInterval(ref int milliseconds);
        /// <summary>
        /// ProfileType crosses as its underlying int, so ProfileVP6E is sent as 0 and ProfileVP6S
        /// as 1.
        /// </summary>
        [PreserveSig]
        int set_Profile(ProfileType profile);
        [PreserveSig]
        int get_Profile(ref ProfileType profile);
    }
}
