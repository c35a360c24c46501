namespace SolbeVex.MediaEncoder.Graphs.EncoderTrack
{
    using DirectShowLib;
    using global::MediaCore;
    using SolbeVex.MediaEncoder.Config.Provisioning;

    /// <summary>
    /// An audio track specifies audio encoding settings.
    /// </summary>
    public abstract class AudioTrackBase : TrackBase<AudioTrackConfig>
    {
        /// <summary>
        /// The audio encoder filter.
        /// </summary>
        protected IBaseFilter encoderFilter;

        /// <summary>
        /// Initializes the encoder.
        /// </summary>
        protected abstract void InitializeEncoder();

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public override void Initialize()
        {
            // Must create and add encoderFilter, because the source is rendered into that filter
            // below.
            InitializeEncoder();

            // Connect the source filter to the encoder
            var hr = CaptureGraphBuilder.RenderStream(null, MediaType.Audio, SourceFilter, null, encoderFilter);
            // SourceFilter, the audio tee from EncoderGraph, must be set before Initialize.
            DirectShowException.ThrowExceptionForHR("Error connecting source filter to audio encoder filter", hr);

            // Assign output filter for collection in encoder graph
            OutputFilter = encoderFilter;
        }
    }
}
