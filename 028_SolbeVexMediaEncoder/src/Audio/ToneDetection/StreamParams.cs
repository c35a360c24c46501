/*
 * Audio stream layout: channels, sample rate, bytes per channel value, and which stereo
 * combination to measure.
 */
namespace SolbeVex.MediaEncoder.Audio.ToneDetection
{
    public class StreamParams
    {
        public StereoMode StereoMode { get; set; }
        public int Channels { get; set; }
        public int SampleRate { get; set; }
        public int BytesInSamplePerChannel { get; set; }
    }
}
