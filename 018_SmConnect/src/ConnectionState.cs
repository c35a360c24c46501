namespace SmConnect
{
    /// <summary>
    /// State of the link to the Station Manager's component service; Disconnected until Connect.
    /// </summary>
    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting
    }
}
