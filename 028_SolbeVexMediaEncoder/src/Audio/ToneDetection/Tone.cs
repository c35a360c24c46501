/*
 * Start and end of a detected tone in per-channel samples, formatted as times for a given sample
 * rate.
 */
using System;

namespace SolbeVex.MediaEncoder.Audio.ToneDetection
{
    public class Tone
    {
        public long Start { get; set; }
        public long End { get; set; }

        public string ToString(int sampleRate)
        {
            return string.Format("{0}-{1}", SamplesToString(Start, sampleRate), SamplesToString(End, sampleRate));
        }

        /// <summary>
        /// Converts to whole milliseconds first: 66,150 samples at 44,100 Hz gives 1500 ms, printed
        /// as 00:00:01.500.
        /// </summary>
        public static string SamplesToString(long samples, int sampleRate)
        {
            var ts = TimeSpan.FromMilliseconds(samples * 1000 / sampleRate);
            return string.Format("{0:00}:{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds);
        }
    }
}
