namespace SolbeVex.MediaProxy.Streamers
{
    /// <summary>
    /// Router link state as logged: on the primary relay, on another one, or none.
    /// </summary>
    public enum ConnectionState
    {
        NotConnected,
        Connected,
        Switching
    }
}
