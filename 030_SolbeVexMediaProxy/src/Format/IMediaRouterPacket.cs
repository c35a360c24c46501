namespace SolbeVex.MediaProxy.Format
{
    /// <summary>
    /// A stream packet framed for a media relay.
    /// </summary>
    public interface IMediaRouterPacket
    {
        byte[] Bytes { get; }

        uint PacketID { get; }
    }
}
