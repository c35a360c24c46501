using SolbeVex.Common.IO.Streams;

namespace SolbeVex.MediaProxy.Format
{
    /// <summary>
    /// A plain byte stream source (Icecast, SHOUTcast, Windows Media); reads block until all
    /// requested bytes are there.
    /// </summary>
    public class RawProtocol : Protocol
    {
        private readonly BufferedNetworkStream stream;

        public RawProtocol(BufferedNetworkStream stream)
        {
            this.stream = stream;
        }

        public override long BytesRead
        {
            get { return stream.TotalBytesRead; }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return stream.Read(buffer, offset, count);
        }

        public int Peek(byte[] buffer, int offset, int count)
        {
            return stream.Peek(buffer, offset, count);
        }

        /// <summary>
        /// Drops the bytes before the first place where the data, masked with syncMask, equals
        /// syncBytes.
        /// </summary>
        public void SyncTo(byte[] syncBytes, byte[] syncMask)
        {
            stream.Discard(stream.BufferDataUntil(syncBytes, syncMask));
        }

        public override void Close()
        {
            stream.Close();
        }
    }
}
