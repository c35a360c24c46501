/*
 * Declares three integer enums of registration state, registration flag and unlock constants; none
 * has [Flags], so values 1 to 4 are plain numbers, not bits.
 */
namespace MediaCore.Filters.Lead
{
    #region Definitions
    public enum RegistrationStateConstants2 : int
    {
        REGSTATE_EXPIRED = 0x00000001,
        REGSTATE_RELEASE = 0x00000002,
        REGSTATE_EVAL = 0x00000003,
        REGSTATE_MM = 0x00000004,
        REGSTATE_LOCKED = 0x10000000,
    }

    public enum RegistrationFlagsConstants2 : int
    {
        REGFLAGS_COMPUTER = 0x00000001,
        REGFLAGS_APP = 0x00000002,
    }

    public enum UnLockFlagsConstants2 : uint
    {
        UNLOCK_COMPUTER = 0x00000001,
        UNLOCK_APP_ONCE = 0x00000002,
        UNLOCK_APP_ALWAYS = 0x00000003,
        UNLOCK_APP_PATH = 0x00000004,
        /// <summary>
        /// 0x80000000 exceeds int.MaxValue, which is why this enum is based on uint.
        /// </summary>
        UNLOCK_MM = 0x80000000,
    }
    #endregion
}
