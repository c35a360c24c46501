using System;

namespace MediaCommon.Events
{
    /// <summary>
    /// One captured sample: the first DataLength bytes of Data, its duration and its format. Data
    /// may be a buffer the sender reuses, so handlers copy what they keep.
    /// </summary>
    public class SampleEventArgs<T> : EventArgs
    {
        public SampleEventArgs(byte[] data, int dataLength, TimeSpan duration, T format)
        {
            Data = data;
            DataLength = dataLength;
            Duration = duration;
            Format = format;
        }

        public byte[] Data { get; private set; }

        public int DataLength { get; private set; }

        public TimeSpan Duration { get; private set; }

        public T Format { get; private set; }
    }
}
