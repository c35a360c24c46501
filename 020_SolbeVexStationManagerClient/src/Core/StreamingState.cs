namespace SolbeVex.StationManagerClient.Core {
    /// <summary>
    /// Represents the server streaming state.
    /// </summary>
    public enum StreamingState {

        /// <summary>
        /// Disconnected state.
        /// </summary>
        Disconnected,

        /// <summary>
        /// Unknown.
        /// </summary>
        Unknown,

        /// <summary>
        /// Not streaming.
        /// </summary>
        NotStreaming,

        /// <summary>
        /// Partially streaming.
        /// </summary>
        PartiallyStreaming,

        /// <summary>
        /// Streaming.
        /// </summary>
        Streaming

    }
}
