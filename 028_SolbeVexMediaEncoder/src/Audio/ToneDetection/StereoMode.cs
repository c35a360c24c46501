/*
 * Which combination of a stereo frame's channels the Goertzel power is measured on.
 */
namespace SolbeVex.MediaEncoder.Audio.ToneDetection
{
    public enum StereoMode
    {
        LeftPlusRight,
        LeftMinusRight,
        RightMinusLeft,
        Left,
        Right,
    }
}
