/*
 * Detects a tone by running two window sizes over the same audio and reporting small-window tones
 * that overlap a big-window tone. Initialize wires a WindowSlider to two GoertzelHandlers, each
 * feeding its own OneWindowToneDetector. Process passes each packet to the slider along with its
 * timestamp gap. Small tones found before any overlapping big tone wait in smallTones. Each big
 * tone releases the overlapping ones and becomes lastBigTone, which later small tones are checked
 * against.
 */
using System;
using System.Collections.Generic;
using MediaCore;
using SolbeVex.Common.Initialization;

namespace SolbeVex.MediaEncoder.Audio.ToneDetection
{
    public class TwoWindowsToneDetector
    {
        private readonly List<Tone> smallTones = new List<Tone>();
        private Tone lastBigTone;

        private WindowSlider slider;
        private long totalBytes;

        public DetectionParams SmallWindowParams { get; set; }
        public DetectionParams BigWindowParams { get; set; }
        public WindowSettings BigWindowSettings { get; set; }
        public WindowSettings SmallWindowSettings { get; set; }

        [RequiredProperty]
        public StreamParams StreamParams { get; set; }

        public event Action<Tone> Detected = t => { };

        public void Initialize()
        {
            InitializationCheck.DependenciesSet(this);
            slider = new WindowSlider();
            var bigWindowHandler = CreateGoertzelHandler(BigWindowSettings);
            var smallWindowHandler = CreateGoertzelHandler(SmallWindowSettings);
            var smallWindowDetector = new OneWindowToneDetector(SmallWindowParams);
            var bigWindowDetector = new OneWindowToneDetector(BigWindowParams);
            smallWindowDetector.Detected += OnSmallWindowToneDetected;
            bigWindowDetector.Detected += OnBigWindowToneDetected;
            bigWindowHandler.Processed += msg => bigWindowDetector.ProcessNext(msg.Offset, msg.Power);
            smallWindowHandler.Processed += msg => smallWindowDetector.ProcessNext(msg.Offset, msg.Power);
            // The big handler is subscribed first, so in each slider pass it reads and reports its
            // window before the small one.
            slider.Subscribe(bigWindowHandler);
            slider.Subscribe(smallWindowHandler);
            slider.Initialize();
        }

        public void Process(SampleData eventData)
        {
            if (eventData == null)
            {
                throw new ArgumentNullException("eventData");
            }

            // diff is the packet's timestamp in bytes minus the bytes already received, so window
            // offsets follow timestamps across gaps in the stream.
            slider.Process(TicksToBytes(eventData.StartTime) - totalBytes, eventData.Data);
            totalBytes += eventData.Data.Length;
        }

        private long TicksToBytes(long packetStartTimeTicks)
        {
            double sampleRate = StreamParams.SampleRate;
            // A tick is 100 ns: one second, 10,000,000 ticks, of 44.1 kHz 16-bit stereo gives 2 ×
            // 2 × 44,100 = 176,400 bytes.
            return (long)(StreamParams.BytesInSamplePerChannel * StreamParams.Channels * sampleRate * packetStartTimeTicks / 10000000.0);
        }

        private void OnBigWindowToneDetected(Tone tone)
        {
            foreach (var smallTone in smallTones)
            {
                var intersect = TonesIntersect(tone, smallTone);
                if (intersect)
                {
                    Detected(smallTone);
                }
            }

            // Buffered small tones that did not overlap this big tone are discarded.
            smallTones.Clear();
            this.lastBigTone = tone;
        }

        private void OnSmallWindowToneDetected(Tone tone)
        {
            // Before any big tone exists, lastBigTone is null and the test is false, so the small
            // tone is buffered.
            if (TonesIntersect(tone, lastBigTone))
            {
                Detected(tone);
                return;
            }

            smallTones.Add(tone);
        }

        /// <summary>
        /// Inclusive overlap test: A's start or end lies inside B, or B's start lies inside A,
        /// which also covers B lying wholly inside A. Tones that touch at one position count as
        /// overlapping, and a null tone never overlaps.
        /// </summary>
        private bool TonesIntersect(Tone toneA, Tone toneB)
        {
            if (toneA == null || toneB == null)
            {
                return false;
            }

            if (toneA.Start >= toneB.Start && toneA.Start <= toneB.End)
            {
                return true;
            }

            if (toneA.End >= toneB.Start && toneA.End <= toneB.End)
            {
                return true;
            }

            if (toneB.Start >= toneA.Start && toneB.Start <= toneA.End)
            {
                return true;
            }

            return false;
        }

        private GoertzelHandler CreateGoertzelHandler(WindowSettings settings)
        {
            var handler = new GoertzelHandler { WindowSettings = settings, StreamParams = StreamParams };
            handler.Initialize();
            return handler;
        }
    }
}
