/*
 * Declares a dual COM interface for unlocking and locking modules, reading lock state and module
 * info, setting and reading evaluation expiry, and three generic service calls that each take
 * three ref ints. The file also defines the failure codes these calls can return. Strings go
 * across as BSTRs, and each method returns the HRESULT as an int.
 */
namespace MediaCore.Filters.Lead {
    using System;
    using System.Runtime.InteropServices;

    [Guid("E2B7DD8F-38C5-11D5-91F6-00104BDB8FF9")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILMDSKernel2 {
        [PreserveSig]
        int UnlockModule([In][MarshalAs(UnmanagedType.BStr)] string Key, [In] int Flags, [In][MarshalAs(UnmanagedType.BStr)] string AppID);

        [PreserveSig]
        int LockModules([MarshalAs(UnmanagedType.BStr)] string AppID, int Flags);

        [PreserveSig]
        int GetModuleLockState(int lCategory, int lModuleID, ref int State);

        /// <summary>
        /// vbReset marshals as a two-byte VARIANT_BOOL, where true is -1.
        /// </summary>
        [PreserveSig]
        int SetEvalExpiryDate([MarshalAs(UnmanagedType.BStr)] string Key, int lCategory, int lModuleID, int lYear, int lMonth, int lDay, [MarshalAs(UnmanagedType.VariantBool)] bool vbReset);

        [PreserveSig]
        int SetEvalExpiryDuration([MarshalAs(UnmanagedType.BStr)] string Key, int lCategory, int lModuleID, int lDays, [MarshalAs(UnmanagedType.VariantBool)] bool vbReset);

        [PreserveSig]
        int GetEvalExpiryDate([MarshalAs(UnmanagedType.BStr)] string Key, int lCategory, int lModuleID, ref int plYear, ref int plMonth, ref int plDay);

        [PreserveSig]
        int GetModuleInfo([MarshalAs(UnmanagedType.BStr)] string Key, int lCategory, int lModuleID, ref int plLastUsedYear, ref int plLastUsedMonth, ref int plLastUsedDay, ref int plExpiryYear, ref int plExpiryMonth, ref int plExpiryDay, ref int plReleaseCount, ref int plMMCount, ref int plModuleState);

        [PreserveSig]
        int LDSKernelService1([MarshalAs(UnmanagedType.BStr)] string Key, ref int plParm1, ref int plParm2, ref int plParm3);

        /// <summary>
        /// Service3 sits before Service2, and because declaration order sets the slots, the members
        /// must not be sorted by name.
        /// </summary>
        [PreserveSig]
        int LDSKernelService3([MarshalAs(UnmanagedType.BStr)] string Key, ref int plParm1, ref int plParm2, ref int plParm3);

        [PreserveSig]
        int LDSKernelService2([MarshalAs(UnmanagedType.BStr)] string Key, ref int plParm1, ref int plParm2, ref int plParm3);

        [PreserveSig]
        int GetModuleLockState2(int lCategory, int lModuleID, ref int State, ref int Flags);
    }

    /// <summary>
    /// The type is uint because these codes have the top bit set. Read as a PreserveSig int,
    /// 0x80050010 is negative, so cast with unchecked before comparing.
    /// </summary>
    public enum ErrorCodeConstants2 : uint {
        E_EVAL_EXPIRED = 0x80050010,

        E_APP_ALREADY_REGISTERED = 0x80050018,

        E_APP_NOT_FOUND = 0x80050019
    }
}
