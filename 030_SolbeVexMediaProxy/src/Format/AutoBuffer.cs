/*
 * Growable byte buffer that collects stream data, finds byte patterns in it and drops consumed
 * bytes from the front. Callers read into Data at Pos for up to FreeSpace bytes, report the count
 * with SetRead, search with Find, and call Discard once a match is used. Find keeps a resume point
 * in searchPos, and Discard resets it.
 */
using System;

namespace SolbeVex.MediaProxy.Format
{
    public class AutoBuffer : IAutoBuffer
    {
        private readonly int minFreeSpace;
        private int searchPos;

        public AutoBuffer(int initialSize, int minFreeSpace)
        {
            searchPos = 0;
            this.minFreeSpace = minFreeSpace;
            Data = new byte[initialSize];
        }

        public int Pos { get; private set; }

        public byte[] Data { get; private set; }

        public int FreeSpace
        {
            get { return Data.Length - Pos; }
        }

        /// <summary>
        /// Advances Pos, and if fewer than minFreeSpace bytes remain, doubles the size until enough
        /// is free, then copies the valid bytes across. Example: with size 1024 and minimum 1024,
        /// after 1024 bytes are read the free space is 0, and one round gives a 2048-byte buffer
        /// with 1024 free.
        /// </summary>
        public void SetRead(int count)
        {
            if (count == 0)
            {
                return;
            }

            Pos += count;

            if (FreeSpace < minFreeSpace)
            {
                int extraSpace = FreeSpace;
                int bufferSpace = Data.Length;

                while (extraSpace < minFreeSpace)
                {
                    extraSpace += bufferSpace;
                    bufferSpace = bufferSpace*2;
                }

                byte[] biggerBuffer = new byte[bufferSpace];
                Buffer.BlockCopy(Data, 0, biggerBuffer, 0, Pos);
                Data = biggerBuffer;
            }
        }

        public void ResetFind()
        {
            searchPos = 0;
        }

        public int Find(byte[] arr)
        {
            int index = FindArrayIndex(arr, searchPos);
            if (index == -1)
            {
                // Resumes just early enough to catch a pattern split across this read and the
                // next: for a 2-byte pattern and Pos 5, the next search starts at 4.
                searchPos = (arr.Length == 1) ? Pos : Math.Max(0, Pos - arr.Length + 1);
            }
            else
            {
                searchPos = index + arr.Length;
            }

            return index;
        }

        public void Discard(int posToSave)
        {
            ResetFind();

            if (posToSave == 0)
            {
                return;
            }

            // Moves the unread bytes from posToSave up to Pos down to the start. Example with Pos
            // 10 and posToSave 3: bytes 3-5 go to 0-2, bytes 6-9 go to 3-6, and Pos becomes 7.
            int bytesToCopy = Pos - posToSave;

            if (bytesToCopy > posToSave)
            {
                Buffer.BlockCopy(Data, posToSave, Data, 0, posToSave);
                Buffer.BlockCopy(Data, posToSave*2, Data, posToSave, Pos - posToSave*2);
            }
            else
            {
                Buffer.BlockCopy(Data, posToSave, Data, 0, bytesToCopy);
            }

            Pos = bytesToCopy;
        }

        private int FindArrayIndex(byte[] arr, int start = 0, int end = -1)
        {
            /* check for, and handle undefined arguments */
            if (arr == null)
            {
                throw new ArgumentNullException("arr");
            }

            if (arr.Length == 0)
            {
                throw new ArgumentException("Pattern cannot be zero length.");
            }

            if (end == -1)
            {
                // By default scans only the valid data up to Pos.
                end = Pos - arr.Length;
            }

            // With fewer valid bytes than the pattern length, end is below start and nothing is
            // found.
            if (end < start)
            {
                return -1;
            }

            for (var i = start; i <= end; i++)
            {
                int j = 0;

                for (; j < arr.Length; j++)
                {
                    if (Data[i + j] != arr[j])
                    {
                        break;
                    }
                }

                if (j == arr.Length)
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
