/*
 * Compile-time identity constants for the add-in. Because they are const, their values are copied
 * into any assembly that references them.
 */
namespace SolbeVex.MediaEncoder.UI
{
    public static class GlobalConfig
    {
        #region Const Fields

        public const string ADDIN_NAME = "MediaEncoderUI";

        public const string ADDIN_VERSION = "4.4.9";

        public const string ADDIN_PUBLISHER = "MireDex";

        public const string ADDIN_DESCRIPTION = "Provides audio/video capture end encoding facilities";

        public const string ADDIN_DISPLAY_NAME = "Media Encoder";

        #endregion
    }
}
