/*
 * Forwards each grabbed sample to the SampleRecieved handlers, then releases its runtime wrapper,
 * so handlers must finish reading the sample before they return. Buffer callbacks are ignored.
 */
using System;
using System.Runtime.InteropServices;
using DirectShowLib;
using SolbeVex.Common.Events;

namespace MediaCore
{
    public class SampleGrabberCallback : ISampleGrabberCB
    {
        public int SampleCB(double SampleTime, IMediaSample pSample)
        {
            SampleRecieved(this, new EventArgs<IMediaSample>(pSample));
            return Marshal.IsComObject(pSample) ? Marshal.ReleaseComObject(pSample) : 0;
        }
        public int BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen)
        {
            return 0;
        }

        public event EventHandler<EventArgs<IMediaSample>> SampleRecieved = delegate { };
    }
}
