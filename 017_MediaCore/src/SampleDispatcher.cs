/*
 * Copies each DirectShow sample into a reusable buffer. It then raises SampleReceived with that
 * buffer, the valid length, the sample's duration and the current InputFormat.
 */
using System;
using System.Runtime.InteropServices;
using DirectShowLib;
using MediaCommon.Events;

namespace MediaCore
{
    public class SampleDispatcher<TInputFormat> : ISampleGrabberCB
    {
        private byte[] buffer;

        public TInputFormat InputFormat { get; set; }

        public SampleDispatcher()
        {
            buffer = new byte[0];
        }

        int ISampleGrabberCB.SampleCB(double sampleTime, IMediaSample pSample)
        {
            long sampleStart, sampleEnd;
            pSample.GetTime(out sampleStart, out sampleEnd);

            int size = pSample.GetSize();
            // The buffer only grows, to the sample's allocated size, and the same array is passed
            // to every event. Bytes past dataLen can therefore be left over from an earlier,
            // larger sample.
            if (buffer.Length < size)
            {
                buffer = new byte[size];
            }

            int dataLen = pSample.GetActualDataLength();
            IntPtr sampleBuf;
            pSample.GetPointer(out sampleBuf);
            Marshal.Copy(sampleBuf, buffer, 0, dataLen);

            // Duration is end minus start in 100 ns ticks, so a sample from 0 to 400000 lasts 40
            // ms.
            var sampleEventArgs = new SampleEventArgs<TInputFormat>(buffer, dataLen, TimeSpan.FromTicks(sampleEnd - sampleStart), InputFormat);

            SampleReceived(this, sampleEventArgs);

            // Releases the sample's runtime wrapper only after all handlers have returned, and
            // passes back the resulting reference count.
            return Marshal.IsComObject(pSample) ? Marshal.ReleaseComObject(pSample) : 0;
        }

        int ISampleGrabberCB.BufferCB(double sampleTime, IntPtr pBuffer, int bufferLen)
        {
            return 0;
        }

        public event EventHandler<SampleEventArgs<TInputFormat>> SampleReceived = delegate { };
    }
}
