/*
 * Builds the whole V2 relay frame for one StreamPacket in the constructor and keeps it. Bytes
 * returns a new copy on every read, so callers cannot change the stored frame. PacketID only
 * repeats the ID that is already written in the first four bytes.
 */
using System;

using SolbeVex.Common.Marshalling;
using SolbeVex.MediaProxy.Buffers;

namespace SolbeVex.MediaProxy.Format
{
    /// <summary>
    /// V2 packet, big-endian: 4-byte ID, 4-byte length, 4-byte duration in microseconds, one flags
    /// byte (1 = header, 2 = first piece of a packet), then the data; 13 header bytes.
    /// </summary>
    public struct MediaRelayV2Packet : IMediaRouterPacket
    {
        public const int HeaderLength = 13;
        public const byte HeaderFlag = 1;
        public const byte NewPacketFlag = 2;
        /// <summary>
        /// This is 10 ticks per microsecond, so a duration of 261220 ticks (26.122 ms) is written
        /// as 26122.
        /// </summary>
        private const long TicksPerMicrosecond = TimeSpan.TicksPerMillisecond / 1000;
        private readonly byte[] packetBytes;

        public MediaRelayV2Packet(StreamPacket packet, uint packetID)
            : this()
        {
            PacketID = packetID;
            // The array holds the 13 header bytes plus the data, so a 1000-byte packet gives 1013
            // bytes.
            packetBytes = new byte[HeaderLength + packet.Data.Length];

            Buffer.BlockCopy(EndianBitConverter.Big.GetBytes(packetID), 0, packetBytes, 0, 4);
            Buffer.BlockCopy(EndianBitConverter.Big.GetBytes((uint)packet.Data.Length), 0, packetBytes, 4, 4);
            Buffer.BlockCopy(EndianBitConverter.Big.GetBytes((uint)(packet.Duration.Ticks / TicksPerMicrosecond)), 0, packetBytes, 8, 4);
            // A packet that is both a header and the first piece of a packet gets the flag byte 3.
            packetBytes[12] = (byte)((packet.IsHeader ? HeaderFlag : 0) | (packet.IsNewPacket ? NewPacketFlag : 0));
            Buffer.BlockCopy(packet.Data, 0, packetBytes, HeaderLength, packet.Data.Length);
        }

        public byte[] Bytes
        {
            // The clone keeps later changes to a returned array out of the stored frame.
            get { return (byte[])packetBytes.Clone(); }
        }

        public uint PacketID { get; private set; }
    }
}
