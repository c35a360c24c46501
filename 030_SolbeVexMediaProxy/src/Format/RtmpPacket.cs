namespace SolbeVex.MediaProxy.Format
{
    /// <summary>
    /// One RTMP message: absolute timestamp in milliseconds, message type (MsgType), message
    /// stream id and payload.
    /// </summary>
    public class RtmpPacket
    {
        public RtmpPacket(uint timeStamp, int packetType, int streamNumber, byte[] payload)
        {
            TimeStamp = timeStamp;
            PacketType = packetType;
            StreamNumber = streamNumber;
            Payload = payload;
        }

        public uint TimeStamp { get; private set; }

        public int PacketType { get; private set; }

        public int StreamNumber { get; private set; }

        public byte[] Payload { get; private set; }
    }
}
