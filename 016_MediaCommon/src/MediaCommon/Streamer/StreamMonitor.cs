using System.IO;
using System.Threading;

namespace MediaCommon.Streamer
{
    /// <summary>
    /// Passes reads and writes on to the stream it watches and counts the bytes that go through.
    /// </summary>
    public class StreamMonitor : Stream
    {
        /// <summary>
        /// Owned: disposing the monitor disposes this stream too.
        /// </summary>
        private readonly Stream stream;
        private long bytesRead;
        private long bytesWritten;

        public StreamMonitor(Stream stream)
        {
            this.stream = stream;
        }

        public long BytesRead
        {
            // Interlocked, so a 64-bit count is never read half-updated while another thread reads
            // or writes.
            get { return Interlocked.Read(ref bytesRead); }
        }

        public long BytesWritten
        {
            get { return Interlocked.Read(ref bytesWritten); }
        }

        public override bool CanRead
        {
            get { return stream.CanRead; }
        }

        public override bool CanSeek
        {
            get { return stream.CanSeek; }
        }

        public override bool CanWrite
        {
            get { return stream.CanWrite; }
        }

        public override bool CanTimeout
        {
            get { return stream.CanTimeout; }
        }

        public override int ReadTimeout
        {
            get { return stream.ReadTimeout; }
            set { stream.ReadTimeout = value; }
        }

        public override int WriteTimeout
        {
            get { return stream.WriteTimeout; }
            set { stream.WriteTimeout = value; }
        }

        public override long Length
        {
            get { return stream.Length; }
        }

        public override long Position
        {
            get { return stream.Position; }
            set { stream.Position = value; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var read = stream.Read(buffer, offset, count);
            // Counts what was actually read, which may be less than count; 0 at the end of the
            // stream adds nothing.
            Interlocked.Add(ref bytesRead, read);
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            stream.Write(buffer, offset, count);
            // Counted only after the write returns, so a write that throws is not counted.
            Interlocked.Add(ref bytesWritten, count);
        }

        public override void Flush()
        {
            stream.Flush();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            // Seeking and setting Position leave the counts alone: they measure traffic, not
            // position.
            return stream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            stream.SetLength(value);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                stream.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
