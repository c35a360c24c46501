/*
 * Slides several windows of different sizes and steps over one byte stream held in a BackBuffer.
 * Each IWindowHandler gets its window whenever its step is reached. All handlers must be
 * subscribed before Initialize, which sizes the step and pending-read arrays from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeVex.MediaEncoder.Audio.ToneDetection
{
    public class WindowSlider
    {
        private readonly BackBuffer backBuffer = new BackBuffer();

        private readonly List<IWindowHandler> handlers = new List<IWindowHandler>();
        private int[] steps;
        private bool[] windowsToRead;
        private long offset;

        public void Initialize()
        {
            offset = 0;
            steps = new int[handlers.Count];
            windowsToRead = new bool[handlers.Count];
            for (int i = 0; i < handlers.Count; i++)
            {
                steps[i] = handlers[i].StepBytes;
                windowsToRead[i] = true;
            }
        }

        /// <summary>
        /// Reads every pending window; if one lacks data, it returns and resumes there on the next
        /// call. It then advances by the smallest remaining step and re-arms the handlers that
        /// reached it. With steps of 4410 and 1764 bytes, it advances 1764 twice, re-arming the
        /// small window each time, then 882 re-arms the big one.
        /// </summary>
        public void Process(long diff, byte[] samples)
        {
            backBuffer.Write(samples);
            while (true)
            {
                for (int i = 0; i < handlers.Count; i++)
                {
                    if (windowsToRead[i])
                    {
                        var handler = handlers[i];
                        var res = backBuffer.Read(handler.Buffer, handler.WinSizeBytes);
                        if (!res)
                        {
                            return;
                        }

                        windowsToRead[i] = false;
                        handler.Process(offset + diff);
                    }
                }

                int minVal;
                var minStateIdx = FindMinStateIdx(out minVal);
                // Move drops the byte arrays that the position has fully passed.
                backBuffer.Move(minVal);
                offset += minVal;

                for (int i = 0; i < steps.Length; i++)
                {
                    steps[i] -= minVal;
                }

                foreach (var i in minStateIdx)
                {
                    var handler = handlers[i];
                    windowsToRead[i] = true;
                    steps[i] += handler.StepBytes;
                }
            }
        }

        public void Subscribe(IWindowHandler windowHandler)
        {
            handlers.Add(windowHandler);
        }

        private List<int> FindMinStateIdx(out int min)
        {
            var minStates = new List<int>();
            min = steps.Min();
            for (int i = 0; i < steps.Length; i++)
            {
                if (steps[i] == min)
                {
                    minStates.Add(i);
                }
            }

            return minStates;
        }
    }
}
