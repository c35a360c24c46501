/*
 * Target tone frequency plus window and step lengths, both in per-channel samples.
 */
namespace SolbeVex.MediaEncoder.Audio.ToneDetection
{
    public class WindowSettings
    {
        public int ToneFreq { get; set; }
        public int SamplesInWindow { get; set; }
        public int SamplesInStep { get; set; }
    }
}
