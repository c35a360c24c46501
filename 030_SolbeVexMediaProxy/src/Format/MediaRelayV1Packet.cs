using System;

using SolbeVex.MediaProxy.Buffers;

namespace SolbeVex.MediaProxy.Format
{
    /// <summary>
    /// V1 packet: 4-byte ID, 2-byte length, 4-byte duration in microseconds, one 0xBB byte, then
    /// the data; 11 header bytes.
    /// </summary>
    public struct MediaRelayV1Packet : IMediaRouterPacket
    {
        /// <summary>
        /// One millisecond is 10000 ticks, so 10 ticks per microsecond.
        /// </summary>
        private const long TicksPerMicrosecond = TimeSpan.TicksPerMillisecond/1000;
        private readonly byte[] packetBytes;

        public MediaRelayV1Packet(StreamPacket packet, uint packetID)
            : this()
        {
            PacketID = packetID;
            int offset = 0;
            int length = 0;

            packetBytes = new byte[11 + packet.Data.Length];

            /*
ID: Packet ID
Length: Byte length of the packet (not including the header data)
Duration: Microsecond duration of the packet
Separator: don't really know what this is for, but the media can't be played back in vlc without it
*/

            // Packet ID
            length = 4;
            // BitConverter uses machine byte order, little-endian on usual .NET platforms.
            Buffer.BlockCopy(BitConverter.GetBytes(packetID), 0, packetBytes, offset, length);
            offset += length;

            // Packet length
            length = 2;
            // Cast to ushort, so data longer than 65535 bytes has its length wrapped.
            Buffer.BlockCopy(BitConverter.GetBytes((ushort)packet.Data.Length), 0, packetBytes, offset, length);
            offset += length;

            // Packet duration
            length = 4;
            // Example: 40 ms is 400000 ticks, written as 40000 microseconds.
            Buffer.BlockCopy(BitConverter.GetBytes((uint)(packet.Duration.Ticks / TicksPerMicrosecond)), 0, packetBytes, offset, length);
            offset += length;

            // Packet separator
            packetBytes[offset] = 0xBB;
            offset++;

            // Data
            Buffer.BlockCopy(packet.Data, 0, packetBytes, offset, packet.Data.Length);
        }

        public byte[] Bytes
        {
            get
            {
                // Returns a copy so callers cannot change the stored packet.
                byte[] copyPacketBytes = new byte[packetBytes.Length];
                Buffer.BlockCopy(packetBytes, 0, copyPacketBytes, 0, packetBytes.Length);
                return copyPacketBytes;
            }
        }

        public uint PacketID
        {
            get;
            private set;
        }
    }
}
