/*
 * The states of a connection; Unknown is zero, so it is the default.
 */
namespace StationManagerCommonLibs.WcfServices
{
    public enum ConnectionState
    {
        Unknown,
        Disconnected,
        Connecting,
        Connected,
        Disconnecting
    }
}
