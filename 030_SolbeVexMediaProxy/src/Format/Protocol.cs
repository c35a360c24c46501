namespace SolbeVex.MediaProxy.Format
{
    /// <summary>
    /// A connected source as MediaProcessor reads it: RawProtocol for byte streams, RtmpProtocol
    /// for RTMP publishers.
    /// </summary>
    public abstract class Protocol
    {
        public abstract long BytesRead { get; }

        public abstract void Close();
    }
}
