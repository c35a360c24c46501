/*
 * Settings for one window's tone detector. MinLength and both offsets are counted in samples; Peak
 * and both thresholds are compared with Goertzel power values.
 */
namespace SolbeVex.MediaEncoder.Audio.ToneDetection
{
    public class DetectionParams
    {
        public double Peak { get; set; }
        public double EnteringThreshold { get; set; }
        public double LeavingThreshold { get; set; }
        public int MinLength { get; set; }
        public int AllowedLoss { get; set; }
        public int StartOffset { get; set; }
        public int EndOffset { get; set; }
    }
}
