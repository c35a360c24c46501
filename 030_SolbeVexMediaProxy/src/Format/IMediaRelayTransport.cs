using SolbeVex.MediaProxy.Buffers;

namespace SolbeVex.MediaProxy.Format
{
    /// <summary>
    /// A link to one media relay as the routers use it.
    /// </summary>
    public interface IMediaRelayTransport
    {
        uint CurrentPacketID { get; }

        uint MaxPacketLength { get; }

        long BytesSent { get; }

        long PacketsSent { get; }

        int AckTimeout { get; set; }

        ConnectionResult Connect(string mountName, string mountPassword, string contentType, uint firstID, uint lastID,
            string userAgent);

        void SendPacket(StreamPacket streamPacket, uint packetID);

        void Close();
    }
}
