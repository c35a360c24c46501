namespace SolbeVex.StationManagerClient.Core {
    /// <summary>
    /// Represents the Windows service state.
    /// </summary>
    public enum ServiceState {
        /// <summary>
        /// Machine is disconnected.
        /// </summary>
        Disconnected,

        /// <summary>
        /// Stopping.
        /// </summary>
        Stopping,

        /// <summary>
        /// Stopped.
        /// </summary>
        Stopped,

        /// <summary>
        /// Starting.
        /// </summary>
        Starting,

        /// <summary>
        /// Restarting.
        /// </summary>
        Restarting,

        /// <summary>
        /// Started.
        /// </summary>
        Started,

        /// <summary>
        /// Unknown.
        /// </summary>
        Unknown

    }
}
