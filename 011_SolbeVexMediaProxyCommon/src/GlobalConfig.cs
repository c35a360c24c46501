/*
 * Holds the add-in's names, publisher, description and version as compile-time constants.
 * ADDIN_VERSION has the same value as VersionSupplier.THREE_NUMBERS_VERSION.
 */
namespace SolbeVex.MediaProxy.Common
{
    public static class GlobalConfig
    {
        // Section of constants used in both server and client
        public const string ADDIN_CLIENT_NAME = "MediaProxyUI";
        public const string ADDIN_SERVER_NAME = "MediaProxy";
        public const string ADDIN_VERSION = "4.4.12";
        public const string ADDIN_PUBLISHER = "SyvoraDigital";
        public const string ADDIN_DESCRIPTION = "Provides media streaming facilities";
        public const string ADDIN_NAME = "MediaProxy";
        public const string ADDIN_DISPLAY_NAME = "Media Proxy";
    }
}
