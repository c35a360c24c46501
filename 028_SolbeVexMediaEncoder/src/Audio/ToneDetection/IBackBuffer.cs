/*
 * Byte queue that Write appends to, Read peeks at and Move advances.
 */
namespace SolbeVex.MediaEncoder.Audio.ToneDetection
{
    public interface IBackBuffer
    {
        void Write(byte[] bytes);
        void Move(int countBytes);
        bool Read<T>(T[] result, int countBytes);
    }
}
