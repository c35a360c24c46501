/*
 * Copies a DirectShow media sample's time stamps and payload into a new SampleData, so the bytes
 * live in a managed array independent of the sample's buffer.
 */
using DirectShowLib;
using MediaCore;
using System;
using System.Runtime.InteropServices;

namespace MediaCore
{
    public static class MediaSampleHelper
    {
        public static SampleData GetSampleData(IMediaSample pSample)
        {
            long startTime, endTime;
            pSample.GetTime(out startTime, out endTime);

            int sampleSize = pSample.GetActualDataLength();

            byte[] data = new byte[sampleSize];

            IntPtr ptrBuffer;
            pSample.GetPointer(out ptrBuffer);
            // Copies only the actual data length, not the whole buffer capacity.
            Marshal.Copy(ptrBuffer, data, 0, sampleSize);

            return new SampleData
            {
                StartTime = startTime,
                EndTime = endTime,
                Data = data,
            };
        }
    }
}
