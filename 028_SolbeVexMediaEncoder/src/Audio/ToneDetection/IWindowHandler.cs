/*
 * Receives WinSizeBytes bytes in Buffer every StepBytes bytes, then handles them in Process.
 */
namespace SolbeVex.MediaEncoder.Audio.ToneDetection
{
    public interface IWindowHandler
    {
        int WinSizeBytes { get; }
        int StepBytes { get; }
        short[] Buffer { get; }

        void Process(long offset);
    }
}
