namespace SolbeVex.MediaEncoder.Graphs.EncoderTrack
{
    using DirectShowLib;
    using SolbeVex.MediaEncoder.Config.Provisioning;

    /// <summary>
    /// A track transforms a captured frame into a encoded audio/video frame. A track is associated with a DirectShow encoder.
    /// </summary>
    public abstract class TrackBase<T> : GraphSegment, IEncoderTrack<T>
        where T : TrackConfig
    {
        /// <summary>
        /// Gets or sets the track number.
        /// </summary>
        /// <value>The track number.</value>
        public int TrackNumber { get; set; }

        /// <summary>
        /// Gets or sets the source filter.
        /// </summary>
        /// <value>The source filter.</value>
        public IBaseFilter SourceFilter { get; set; }

        /// <summary>
        /// Gets or sets the config.
        /// </summary>
        /// <value>The config.</value>
        public T Config { get; set; }

        /// <summary>
        /// Gets the output filter.
        /// </summary>
        /// <value>The output filter.</value>
        public IBaseFilter OutputFilter { get; protected set; }
    }
}
