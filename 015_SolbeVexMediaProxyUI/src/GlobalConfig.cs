/*
 * Holds the add-in's fixed name, version, publisher, description and display name as compile-time
 * constants for the UI.
 */
namespace SolbeVex.MediaProxy.UI
{
    public static class GlobalConfig
    {
        public const string ADDIN_NAME = "MediaProxyUI";
        public const string ADDIN_VERSION = "4.4.12";
        public const string ADDIN_PUBLISHER = "SyvoraDigital";
        public const string ADDIN_DESCRIPTION = "Provides media transcoding and streaming facilities";
        public const string ADDIN_DISPLAY_NAME = "Media Proxy";
    }
}
