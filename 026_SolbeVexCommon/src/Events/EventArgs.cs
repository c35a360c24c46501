using System;

namespace SolbeVex.Common.Events
{
    /// <summary>
    /// Event arguments carrying one value of type T.
    /// </summary>
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T eventData)
        {
            EventData = eventData;
        }

        public T EventData { get; private set; }
    }

    /// <summary>
    /// Event arguments carrying a block of bytes, such as the new content of a watched file.
    /// </summary>
    public class BytesEventArgs : EventArgs<byte[]>
    {
        public BytesEventArgs(byte[] bytes) : base(bytes)
        {
        }
    }
}
