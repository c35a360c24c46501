/*
 * Turns a sequence of per-window power values into tones using entering, peak and leaving
 * thresholds. ProcessNext is called once per window, in position order.
 */
using System;

namespace SolbeVex.MediaEncoder.Audio.ToneDetection
{
    public class OneWindowToneDetector
    {
        private readonly DetectionParams detectionParams;

        public event Action<Tone> Detected = t => { };

        private bool peakReached;
        private int dropped;
        private long start = -1;

        public OneWindowToneDetector(DetectionParams detectionParams)
        {
            this.detectionParams = detectionParams;
        }

        /// <summary>
        /// Idle while start is -1, and a value above EnteringThreshold starts a candidate. When a
        /// value falls below LeavingThreshold, a candidate at least MinLength long is reported only
        /// if some later value passed Peak, then cleared. A shorter candidate counts a loss and is
        /// cleared after AllowedLoss + 1 losses.
        /// </summary>
        public void ProcessNext(long pos, double value)
        {
            if (start == -1)
            {
                if (value > detectionParams.EnteringThreshold)
                {
                    start = pos;
                }

                return;
            }

            if (value > detectionParams.Peak)
            {
                peakReached = true;
            }

            if (value < detectionParams.LeavingThreshold)
            {
                if (pos - start >= detectionParams.MinLength)
                {
                    if (peakReached)
                    {
                        Detected(new Tone { Start = start + detectionParams.StartOffset, End = pos + detectionParams.EndOffset });
                    }

                    Reset();
                    return;
                }

                dropped++;
                if (dropped > detectionParams.AllowedLoss)
                {
                    Reset();
                }
            }
        }

        private void Reset()
        {
            peakReached = false;
            start = -1;
            dropped = 0;
        }
    }
}
