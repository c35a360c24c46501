namespace MediaCommon.Streamer
{
    /// <summary>
    /// The state of a stream's connection to its server; crosses WCF by name. The Icecast client
    /// names its states Initializing ... Terminated; they are the same states as Connecting ...
    /// Disconnected that the clients show, so each pair shares its value.
    /// </summary>
    public enum ConnectionStatus
    {
        Disconnected,
        Connecting,
        Connected,
        CannotConnect,
        Disconnecting,

        Initializing = Connecting,
        Initialized = Connected,
        InitializationError = CannotConnect,
        Terminating = Disconnecting,
        Terminated = Disconnected
    }
}
