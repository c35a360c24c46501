namespace SolbeVex.MediaEncoder.Graphs.EncoderTrack
{
    using DirectShowLib;
    using global::MediaCore.Filters.Lead;
    using SolbeVex.MediaEncoder.Config.Provisioning;

    /// <summary>
    /// Track that encodes using the H264/Lead format. In there we encapsulate a LEAD H264 encoder.
    /// </summary>
    public class H264Track : VideoTrackBase
    {
        /// <summary>
        /// Initializes the encoder.
        /// </summary>
        protected override void InitializeEncoder()
        {
            // Initialize Lead
            LeadLib.Initialize();

            // Create encoder filter
            encoderFilter = (IBaseFilter)new H264Encoder();
            // Added to the graph before the settings below are applied.
            AddFilter(encoderFilter, "Video Encoder");
            // Every setting below goes through this encoder interface before the track is
            // connected.
            var leadEncoder = (ILMH264Encoder)encoderFilter;

            // No execution of separate threads (either by sub-processing or new thread creation).
            leadEncoder.put_EncodingThreads(H264ENCODINGTHREADS.H264ENCODINGTHREADS_NO);

            // Enables the use of the H264RESTRICTFORMATS enumeration.
            leadEncoder.put_RestrictAvailableOutputFormats(H264RESTRICTFORMATS.H264RESTRICTFORMATS_RESTRICT);

            // The frame rate of the current stream (use the framerate value provided by the stream source)
            leadEncoder.put_FrameRate(-1f);

            // Only the exact string "H264BASE" selects Baseline. Every other codec value,
            // including an unrecognised one, gets Main with CABAC and a P-frame interval of 2.
            if (Config.Codec == "H264BASE")
            {
                // Output in Baseline Profile (use Main Profile otherwise).
                leadEncoder.put_OutputFormat(H264OUTPUTFORMAT.H264OUTPUTFORMAT_BASELINE);
                // Encode Symbols using VLC
                leadEncoder.put_SymbolMode(H264SYMBOLMODE.H264SYMBOLMODE_VLC);
                // No P Frames
                leadEncoder.put_PFrameInterval(0);
            }
            else
            {
                // Output in Main Profile.
                leadEncoder.put_OutputFormat(H264OUTPUTFORMAT.H264OUTPUTFORMAT_MAIN);
                // Encode Symbols using CABAC
                leadEncoder.put_SymbolMode(H264SYMBOLMODE.H264SYMBOLMODE_CABAC);
                // P frame interval.
                leadEncoder.put_PFrameInterval(2);
            }

            // Send I frame interval counted as time expressed in millisecond.
            leadEncoder.put_IFrameIntervalUnit(H264FRAMEINTERVALUNIT.H264FRAMEINTERVALUNIT_MILLISECONDS);

            // I frame interval in frames, as the VP6 track reads it
            var keyFrameInterval = Config.KeyFrameInterval;
            // Values outside 1 to 60 become 60. For example, 0, -5 and 90 all become 60, while 1
            // to 60 pass through unchanged.
            if (keyFrameInterval <= 0 || keyFrameInterval > 60)
            {
                keyFrameInterval = 60;
            }

            // Applied after the unit is set, so the frames are turned into milliseconds; 50 frames
            // at 25 fps give 2000.
            leadEncoder.put_IFrameInterval((int)(1000d * keyFrameInterval / frameRateValue));

            // Enable rate control
            leadEncoder.put_EnableRateControl(true);

            // Bit rate
            leadEncoder.put_BitRate(Config.Bitrate);
        }
    }
}
