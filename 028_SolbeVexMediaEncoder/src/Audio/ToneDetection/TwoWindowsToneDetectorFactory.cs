/*
 * Builds a TwoWindowsToneDetector from a tone detection configuration and the stream parameters.
 * Create stores the sample rate and config in fields that the helper methods read. It converts
 * every millisecond setting to samples and maps the configured stereo text to a StereoMode. The
 * detector is returned without Initialize having run, so the caller must call it.
 */
using System.Collections.Generic;
using SolbeVex.MediaEncoder.Config.Provisioning;
using SolbeVex.MediaEncoder.Graphs.Muxer;

namespace SolbeVex.MediaEncoder.Audio.ToneDetection
{
    public class TwoWindowsToneDetectorFactory
    {
        private int sampleRate;
        private ToneDetectionConfiguration config;

        private readonly Dictionary<string, StereoMode> stereoModeLookup;

        /// <summary>
        /// Creates factory for TwoWindowsToneDetector
        /// </summary>
        public TwoWindowsToneDetectorFactory()
        {
            stereoModeLookup = new Dictionary<string, StereoMode>()
                                {
                                    { "L-R", StereoMode.LeftMinusRight },
                                    { "R-L", StereoMode.RightMinusLeft },
                                    { "L+R", StereoMode.LeftPlusRight },
                                    { "L", StereoMode.Left },
                                    { "R", StereoMode.Right },
                                };
        }

        /// <summary>
        /// Returns null if either argument is null. Sets StereoMode on the StreamParams passed in,
        /// so the caller's object is changed.
        /// </summary>
        public TwoWindowsToneDetector Create(ToneDetectionConfiguration config, StreamParams streamConfig)
        {
            if (config == null || streamConfig == null)
            {
                return null;
            }

            this.sampleRate = streamConfig.SampleRate;
            this.config = config;

            streamConfig.StereoMode = GetStereoMode();

            var detector = new TwoWindowsToneDetector()
                           {
                               StreamParams = streamConfig,
                               BigWindowParams = CreateDetectionParams(config.BigWindow),
                               BigWindowSettings = CreateWindowSettings(config.BigWindow),
                               SmallWindowParams = CreateDetectionParams(config.SmallWindow),
                               SmallWindowSettings = CreateWindowSettings(config.SmallWindow)
                           };

            return detector;
        }

        private StereoMode GetStereoMode()
        {
            // Null or unknown text, including a different letter case, falls back to
            // LeftPlusRight.
            if (config.StereoMode == null || !stereoModeLookup.ContainsKey(config.StereoMode))
            {
                return StereoMode.LeftPlusRight;
            }

            return stereoModeLookup[config.StereoMode];
        }

        /// <summary>
        /// The tone frequency is shared by both windows; step and window durations become
        /// per-channel sample counts.
        /// </summary>
        private WindowSettings CreateWindowSettings(WindowConfig windowConfig)
        {
            return new WindowSettings
                   {
                       SamplesInStep = MsToSamples(windowConfig.StepDurationMs),
                       SamplesInWindow = MsToSamples(windowConfig.WindowDurationMs),
                       ToneFreq = config.ToneFrequency
                   };
        }

        /// <summary>
        /// Start and end offsets come from the shared config, so both windows use the same ones;
        /// the other values are per window.
        /// </summary>
        private DetectionParams CreateDetectionParams(WindowConfig windowConfig)
        {
            return new DetectionParams
                   {
                       Peak = windowConfig.Peak,
                       AllowedLoss = windowConfig.AllowedLoss,
                       StartOffset = MsToSamples(config.OffsetStartMs),
                       EndOffset = MsToSamples(config.OffsetEndMs),
                       EnteringThreshold = windowConfig.EnteringThreshold,
                       LeavingThreshold = windowConfig.LeavingThreshold,
                       MinLength = MsToSamples(windowConfig.MinLengthMs)
                   };
        }

        /// <summary>
        /// Truncates toward zero: 50 ms at 44,100 Hz gives 2205 samples, and 0.01 ms gives 0.
        /// </summary>
        private int MsToSamples(double ms)
        {
            return (int)((ms / 1000) * sampleRate);
        }
    }
}
