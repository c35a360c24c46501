using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace SolbeVex.Common.IO.Streams
{
    /// <summary>
    /// First-in first-out byte pipe between a writer and a reader thread. Read returns what is
    /// buffered, waiting up to ReadTimeout for data, and returns 0 when nothing came in time or
    /// the stream is closed.
    /// </summary>
    public class FifoStream : Stream
    {
        private readonly Queue<byte[]> chunks = new Queue<byte[]>();
        private readonly object syncRoot = new object();
        private int headOffset;
        private long length;
        private bool closed;
        private int readTimeout = Timeout.Infinite;

        public override bool CanRead
        {
            get { return !closed; }
        }

        public override bool CanWrite
        {
            get { return !closed; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanTimeout
        {
            get { return true; }
        }

        /// <summary>
        /// Milliseconds; Timeout.Infinite (-1) waits until data arrives or the stream is closed.
        /// </summary>
        public override int ReadTimeout
        {
            get { return readTimeout; }
            set { readTimeout = value; }
        }

        /// <summary>
        /// The number of bytes written and not read yet.
        /// </summary>
        public override long Length
        {
            get
            {
                lock (syncRoot)
                {
                    return length;
                }
            }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (syncRoot)
            {
                if (length == 0 && !closed && count > 0)
                {
                    Monitor.Wait(syncRoot, readTimeout);
                }

                var read = 0;
                while (read < count && chunks.Count > 0)
                {
                    var head = chunks.Peek();
                    var size = Math.Min(count - read, head.Length - headOffset);
                    Buffer.BlockCopy(head, headOffset, buffer, offset + read, size);
                    read += size;
                    headOffset += size;
                    if (headOffset == head.Length)
                    {
                        chunks.Dequeue();
                        headOffset = 0;
                    }
                }

                length -= read;
                return read;
            }
        }

        /// <summary>
        /// Copies the data into the pipe; the caller may reuse its buffer at once.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (count <= 0)
            {
                return;
            }

            var chunk = new byte[count];
            Buffer.BlockCopy(buffer, offset, chunk, 0, count);

            lock (syncRoot)
            {
                if (closed)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }

                chunks.Enqueue(chunk);
                length += count;
                Monitor.PulseAll(syncRoot);
            }
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Drops the buffered data and wakes a waiting reader.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            lock (syncRoot)
            {
                closed = true;
                chunks.Clear();
                headOffset = 0;
                length = 0;
                Monitor.PulseAll(syncRoot);
            }
            base.Dispose(disposing);
        }
    }
}
