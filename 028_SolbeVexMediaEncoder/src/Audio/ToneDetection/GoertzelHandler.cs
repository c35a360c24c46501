/*
 * Measures the power of one tone frequency over a window of interleaved short samples and reports
 * it with the window's position. Initialize builds a SimpleGoertzel from WindowSettings and
 * StreamParams, sizes Buffer for one window, and maps each StereoMode to its power routine. A
 * WindowSlider fills Buffer with WinSizeBytes bytes and then calls Process. Process computes the
 * power and raises Processed with a GoertzelResult.
 */
using System;
using System.Collections.Generic;

namespace SolbeVex.MediaEncoder.Audio.ToneDetection
{
    public class GoertzelHandler : IWindowHandler
    {
        private SimpleGoertzel gf;
        private Dictionary<StereoMode, Func<short[], double>> methodLookup;
        public event Action<GoertzelResult> Processed;

        public StreamParams StreamParams { get; set; }
        public WindowSettings WindowSettings { get; set; }

        /// <summary>
        /// Must run before Process. Both settings objects must be set, or ArgumentNullException is
        /// thrown.
        /// </summary>
        public void Initialize()
        {
            if (StreamParams == null)
            {
                throw new ArgumentNullException("StreamParams");
            }

            if (WindowSettings == null)
            {
                throw new ArgumentNullException("WindowSettings");
            }

            gf = new SimpleGoertzel()
                 {
                     Frequency = WindowSettings.ToneFreq,
                     SampleRate = StreamParams.SampleRate
                 };
            gf.Initialize();

            // Holds one short per channel value, so with 2 bytes per channel value WinSizeBytes
            // fills it exactly.
            Buffer = new short[WindowSettings.SamplesInWindow * StreamParams.Channels];

            methodLookup = new Dictionary<StereoMode, Func<short[], double>>()
                           {
                               { StereoMode.LeftMinusRight, gf.FindPowerInStereoLmr },
                               { StereoMode.RightMinusLeft, gf.FindPowerInStereoRml },
                               { StereoMode.LeftPlusRight, gf.FindPowerInStereoLpr },
                               { StereoMode.Left, gf.FindPowerInStereoL },
                               { StereoMode.Right, gf.FindPowerInStereoR }
                           };
        }

        /// <summary>
        /// Window length in bytes: 1024 samples, 2 channels and 2 bytes per channel value give
        /// 4096.
        /// </summary>
        public int WinSizeBytes
        {
            get
            {
                return WindowSettings.SamplesInWindow * StreamParams.Channels * StreamParams.BytesInSamplePerChannel;
            }
        }

        public int StepBytes
        {
            get
            {
                return WindowSettings.SamplesInStep * StreamParams.BytesInSamplePerChannel * StreamParams.Channels;
            }
        }

        public short[] Buffer { get; private set; }

        public void Process(long offset)
        {
            // Offset converts the byte position to per-channel samples: byte 4800 in 16-bit
            // stereo, at 4 bytes per frame, becomes sample 1200.
            var result = new GoertzelResult()
                         {
                             Handler = this,
                             Power = FindPower(),
                             Offset = offset / (StreamParams.BytesInSamplePerChannel * StreamParams.Channels)
                         };
            this.Processed.Invoke(result);
        }

        /// <summary>
        /// Only mono and stereo are accepted. Mono uses every value; stereo uses the routine chosen
        /// by StereoMode.
        /// </summary>
        private double FindPower()
        {
            if (StreamParams.Channels != 1 && StreamParams.Channels != 2)
            {
                throw new ArgumentOutOfRangeException("StreamParams.Channels", string.Format("Stream with {0} channels is not supported", StreamParams.Channels));
            }

            if (StreamParams.Channels == 1)
            {
                return gf.FindPowerInMono(Buffer);
            }

            return methodLookup[StreamParams.StereoMode](Buffer);
        }
    }

    /// <summary>
    /// Power of one window and the window's start in per-channel samples, tagged with the handler
    /// that produced it.
    /// </summary>
    public class GoertzelResult
    {
        public GoertzelHandler Handler { get; set; }
        public double Power { get; set; }
        public long Offset { get; set; }
    }
}
