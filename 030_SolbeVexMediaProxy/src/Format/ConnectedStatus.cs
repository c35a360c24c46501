namespace SolbeVex.MediaProxy.Format
{
    /// <summary>
    /// Outcome of a relay connect; Success and OK are other names the routers use for Connected.
    /// </summary>
    public enum ConnectedStatus
    {
        Connected,
        Failed,
        OtherMediaProxyConnected,
        Success = Connected,
        OK = Connected
    }
}
