using System;
using System.Collections.Generic;

namespace SolbeVex.MediaEncoder.Audio.ToneDetection
{
    /// <summary>
    /// Buffer of unlimited size that allows sequental read/write operation.
    /// Data is stored as queue of byte and can be read as a queue
    /// </summary>
    public class BackBuffer : IBackBuffer
    {
        /// <summary>
        /// Written arrays are kept as they are; pos is the read offset inside the first array and
        /// count is the total bytes still held.
        /// </summary>
        private readonly List<byte[]> queue;
        private int pos;
        private int count;

        /// <summary>
        /// Constructs the BackBuffer
        /// </summary>
        public BackBuffer()
        {
            queue = new List<byte[]>();
        }

        /// <summary>
        /// Writes data to end of the buffer
        /// </summary>
        /// <param name="bytes">Bytes to write</param>
        public void Write(byte[] bytes)
        {
            queue.Add(bytes);
            count += bytes.Length;
            // Dropping fully read arrays here keeps pos always inside the first array.
            CorrectPosition();
        }

        /// <summary>
        /// Moves current read position without reading data.
        /// if number of bytes is bigger than actual, data will be removed from the buffer.
        /// </summary>
        /// <param name="countBytes">Number of bytes to move</param>
        public void Move(int countBytes)
        {
            pos += countBytes;
            CorrectPosition();
        }

        private void CorrectPosition()
        {
            // Removes each leading array that the read offset has fully passed, shifting pos and
            // count down by its length.
            while (queue.Count != 0 && pos >= queue[0].Length)
            {
                var len = queue[0].Length;
                queue.RemoveAt(0);
                pos -= len;
                count -= len;
            }
        }

        /// <summary>
        /// Reads specified number of bytes without moving position.
        /// </summary>
        /// <param name="result">Array of of result is placed(must be big enough for the data to read).</param>
        /// <param name="countBytes">Bytes to read.</param>
        /// <returns>True if data was read successfully, false if there is not enough data</returns>
        public bool Read<T>(T[] result, int countBytes)
        {
            if (queue.Count == 0)
            {
                return false;
            }

            // count - pos is the number of unread bytes; a short buffer reads nothing and leaves
            // the target unchanged.
            if (countBytes > count - pos)
            {
                return false;
            }

            int currentBytesToRead = countBytes;
            // there is enough data - do the copy
            int arrIndex = 0;
            int curPos = pos;
            while (currentBytesToRead > 0)
            {
                // copy chunk of data from current arr
                var arr = queue[arrIndex++];
                // Takes the rest of the current array or the remaining request, whichever is
                // smaller; later arrays are read from their start.
                int bytesReadFromCurArr = Math.Min(curPos + currentBytesToRead, arr.Length) - curPos;
                // Buffer.BlockCopy offsets are in bytes, so for a short[] target countBytes is a
                // byte count, not an element count.
                Buffer.BlockCopy(arr, curPos, result, countBytes - currentBytesToRead, bytesReadFromCurArr);
                currentBytesToRead -= bytesReadFromCurArr;
                curPos = 0;
            }

            return true;
        }
    }
}
