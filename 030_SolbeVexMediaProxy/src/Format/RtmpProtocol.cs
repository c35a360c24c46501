/*
 * Acts as the server side of an RTMP link. InitServer must complete the handshake before Read or
 * Write is used. Read puts each message back together from chunks, using per-chunk-stream state
 * that persists between calls. It applies Set Chunk Size, Abort and Window Acknowledgement Size
 * itself, and returns all other message types to the caller. Write builds every outgoing message
 * completely in memory, then sends it in one locked write. This lets acknowledgements sent from
 * Read and messages sent by the caller share the transport without their chunks mixing.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SolbeVex.MediaProxy.Format
{
    /// <summary>
    /// Server side of an RTMP connection: the plain handshake, the chunk stream in both directions
    /// and the protocol control messages; Read hands out every other message whole.
    /// </summary>
    public class RtmpProtocol : Protocol
    {
        private const byte RtmpVersion = 3;
        private const int HandshakeSize = 1536;
        private const int DefaultChunkSize = 128;
        /// <summary>
        /// Control message types 1 to 6 are sent on chunk stream 2, and all other types on chunk
        /// stream 3.
        /// </summary>
        private const int ControlChunkStream = 2;
        private const int CommandChunkStream = 3;
        /// <summary>
        /// If a 24-bit timestamp field holds this value, a 4-byte extended timestamp follows.
        /// </summary>
        private const uint ExtendedTimeStamp = 0xFFFFFF;

        private readonly RtmpRawTransport transport;
        /// <summary>
        /// Chunks of format 1 to 3 leave out fields and take them from the previous chunk with the
        /// same ID, so this state must persist between chunks.
        /// </summary>
        private readonly Dictionary<int, ChunkStream> chunkStreams = new Dictionary<int, ChunkStream>();
        private readonly object writeLock = new object();
        /// <summary>
        /// This applies only to incoming chunks; Write always splits messages at DefaultChunkSize.
        /// </summary>
        private int inChunkSize = DefaultChunkSize;
        /// <summary>
        /// A value of 0 means the peer has set no window, so no acknowledgements are sent.
        /// </summary>
        private uint windowAckSize;
        /// <summary>
        /// Holds the BytesRead value at the last acknowledgement that was sent.
        /// </summary>
        private long lastAckBytes;

        public RtmpProtocol(RtmpRawTransport transport)
        {
            this.transport = transport;
        }

        public override long BytesRead
        {
            get { return transport.BytesRead; }
        }

        /// <summary>
        /// Reads C0 and C1, answers S0, S1 and S2 (S2 echoes C1) and reads C2.
        /// </summary>
        public void InitServer()
        {
            // C0, the version byte, and C1, 1536 bytes, are read in one call.
            var c0c1 = new byte[1 + HandshakeSize];
            transport.Read(c0c1, 0, c0c1.Length);
            if (c0c1[0] != RtmpVersion)
                throw new IOException(string.Format("Unsupported RTMP version {0}", c0c1[0]));

            // S1 is time and zero (8 bytes), then random bytes
            var s0s1s2 = new byte[1 + 2 * HandshakeSize];
            // Bytes 1 to 8 are left at zero. These are the time and zero fields of S1.
            s0s1s2[0] = RtmpVersion;
            var random = new byte[HandshakeSize - 8];
            new Random().NextBytes(random);
            Buffer.BlockCopy(random, 0, s0s1s2, 9, random.Length);
            // S2 begins at offset 1537 and is an exact copy of C1.
            Buffer.BlockCopy(c0c1, 1, s0s1s2, 1 + HandshakeSize, HandshakeSize);
            transport.Write(s0s1s2, 0, s0s1s2.Length);

            // C2 is read and then thrown away without being checked.
            transport.Read(new byte[HandshakeSize], 0, HandshakeSize);
        }

        /// <summary>
        /// Returns the next whole message other than a protocol control message.
        /// </summary>
        public RtmpPacket Read()
        {
            while (true)
            {
                RtmpPacket packet = ReadMessage();
                // The check runs after each whole message, so an acknowledgement can be late by up
                // to one message.
                AcknowledgeBytesRead();

                switch ((MsgType)packet.PacketType)
                {
                    case MsgType.rtmpMsgChunkSize:
                        // The top bit is masked off. For example, a payload of 00 00 10 00 sets
                        // the chunk size to 4096.
                        inChunkSize = (int)(GetUInt(packet.Payload, 0, 4) & 0x7FFFFFFF);
                        break;
                    case MsgType.rtmpMsgAbort:
                        ChunkStream aborted;
                        // Clearing Payload drops the partial message, so the next chunk on that ID
                        // starts a new message.
                        if (chunkStreams.TryGetValue((int)GetUInt(packet.Payload, 0, 4), out aborted))
                            aborted.Payload = null;
                        break;
                    case MsgType.rtmpMsgWindowAckSize:
                        windowAckSize = GetUInt(packet.Payload, 0, 4);
                        break;
                    case MsgType.rtmpMsgAcknowledgement:
                    case MsgType.rtmpMsgUserControl:
                    case MsgType.rtmpMsgPeerBandwidth:
                        break;
                    default:
                        // Audio, video, command and data messages are returned to the caller.
                        return packet;
                }
            }
        }

        /// <summary>
        /// Sends the message as a type 0 chunk followed by type 3 chunks of the default chunk size.
        /// </summary>
        public void Write(RtmpPacket packet)
        {
            // A null payload is sent as an empty message.
            byte[] payload = packet.Payload ?? new byte[0];
            int chunkStream = packet.PacketType <= (int)MsgType.rtmpMsgPeerBandwidth ? ControlChunkStream : CommandChunkStream;
            bool extended = packet.TimeStamp >= ExtendedTimeStamp;

            using (var chunks = new MemoryStream())
            {
                // The top two bits are zero, which marks a format 0 chunk, and the chunk stream ID
                // is 2 or 3, so it fits in one byte.
                chunks.WriteByte((byte)chunkStream);
                PutUInt(chunks, extended ? ExtendedTimeStamp : packet.TimeStamp, 3);
                PutUInt(chunks, (uint)payload.Length, 3);
                chunks.WriteByte((byte)packet.PacketType);
                chunks.Write(BitConverter.GetBytes(packet.StreamNumber), 0, 4);     // little-endian
                int offset = 0;
                while (true)
                {
                    // The extended timestamp follows the type 0 header and also each type 3 basic
                    // header.
                    if (extended)
                        PutUInt(chunks, packet.TimeStamp, 4);
                    // For example, a 300-byte payload is written as chunks of 128, 128 and 44
                    // bytes, with two 0xC3 bytes between them. An empty payload writes only the
                    // header.
                    int count = Math.Min(DefaultChunkSize, payload.Length - offset);
                    chunks.Write(payload, offset, count);
                    offset += count;
                    if (offset >= payload.Length)
                        break;
                    chunks.WriteByte((byte)(0xC0 | chunkStream));
                }

                // Only Length bytes are sent, because GetBuffer can return a larger array than the
                // stream holds.
                lock (writeLock)
                    transport.Write(chunks.GetBuffer(), 0, (int)chunks.Length);
            }
        }

        public override void Close()
        {
            transport.Close();
        }

        private RtmpPacket ReadMessage()
        {
            var header = new byte[11];
            while (true)
            {
                transport.Read(header, 0, 1);
                // The top two bits give the chunk format and the low six bits give the chunk
                // stream ID.
                int format = header[0] >> 6;
                int chunkStreamId = header[0] & 0x3F;
                if (chunkStreamId < 2)
                {
                    transport.Read(header, 0, chunkStreamId + 1);
                    // IDs 0 and 1 mean a 2-byte or 3-byte basic header. For example, ID 1 followed
                    // by the bytes 0x10 0x02 gives 64 + 16 + 512 = 592.
                    chunkStreamId = 64 + header[0] + (chunkStreamId == 1 ? header[1] * 256 : 0);
                }

                ChunkStream chunkStream;
                if (!chunkStreams.TryGetValue(chunkStreamId, out chunkStream))
                    chunkStreams[chunkStreamId] = chunkStream = new ChunkStream();

                uint timeStamp = 0;
                if (format < 3)
                {
                    // The message header is 11, 7 or 3 bytes long for formats 0, 1 and 2.
                    transport.Read(header, 0, format == 0 ? 11 : format == 1 ? 7 : 3);
                    timeStamp = GetUInt(header, 0, 3);
                    if (format < 2)
                    {
                        chunkStream.Length = (int)GetUInt(header, 3, 3);
                        chunkStream.Type = header[6];
                    }
                    if (format == 0)
                        chunkStream.StreamId = BitConverter.ToInt32(header, 7);
                    // Extended is kept because the type 3 chunks that follow do not repeat the
                    // timestamp field.
                    chunkStream.Extended = timeStamp == ExtendedTimeStamp;
                }

                if (chunkStream.Extended)
                {
                    // Type 3 chunks still carry these 4 bytes, so they are read to stay aligned,
                    // but their value is not used.
                    transport.Read(header, 0, 4);
                    if (format < 3)
                        timeStamp = GetUInt(header, 0, 4);
                }

                // Type 0 carries the absolute time, types 1 and 2 a delta, a type 3 chunk that starts
                // a message repeats the last delta (after type 0 the absolute time is that delta).
                if (format < 3 || chunkStream.Payload == null)
                {
                    // For example, a type 0 chunk at 1000 followed by a type 1 chunk with delta 40
                    // gives 1040. A type 3 chunk that then starts a new message gives 1080.
                    if (format == 0)
                        chunkStream.TimeStamp = chunkStream.Delta = timeStamp;
                    else if (format < 3)
                        chunkStream.TimeStamp += chunkStream.Delta = timeStamp;
                    else
                        chunkStream.TimeStamp += chunkStream.Delta;

                    chunkStream.Payload = new byte[chunkStream.Length];
                    chunkStream.Received = 0;
                }

                // For example, a 300-byte message arriving with a chunk size of 128 fills over
                // three chunks: 128, 128 and 44 bytes. A zero-length message is returned as soon
                // as its header is read.
                int count = Math.Min(inChunkSize, chunkStream.Length - chunkStream.Received);
                transport.Read(chunkStream.Payload, chunkStream.Received, count);
                chunkStream.Received += count;

                if (chunkStream.Received == chunkStream.Length)
                {
                    var packet = new RtmpPacket(chunkStream.TimeStamp, chunkStream.Type, chunkStream.StreamId, chunkStream.Payload);
                    // A null Payload marks the next chunk on this ID as the start of a new
                    // message.
                    chunkStream.Payload = null;
                    return packet;
                }
            }
        }

        /// <summary>
        /// Once the peer set a window, sends an acknowledgement each time that many bytes came in.
        /// </summary>
        private void AcknowledgeBytesRead()
        {
            long bytesRead = BytesRead;
            // For example, with a window of 2500000, an acknowledgement is sent once BytesRead has
            // grown by at least that much since the last one. The acknowledgement carries the
            // total count, not the difference.
            if (windowAckSize == 0 || bytesRead - lastAckBytes < windowAckSize)
                return;

            lastAckBytes = bytesRead;
            var sequence = new MemoryStream();
            PutUInt(sequence, (uint)bytesRead, 4);
            // This is a control type, so Write sends it on chunk stream 2.
            Write(new RtmpPacket(0, (int)MsgType.rtmpMsgAcknowledgement, 0, sequence.ToArray()));
        }

        /// <summary>
        /// Reads count bytes (at most 4) as a big-endian number. For example, 01 02 03 gives
        /// 0x010203.
        /// </summary>
        private static uint GetUInt(byte[] buffer, int offset, int count)
        {
            uint value = 0;
            for (int i = 0; i < count; i++)
                value = (value << 8) | buffer[offset + i];
            return value;
        }

        /// <summary>
        /// Writes the low count bytes of value, most significant first. Any higher bytes are
        /// dropped.
        /// </summary>
        private static void PutUInt(Stream stream, uint value, int count)
        {
            for (int shift = (count - 1) * 8; shift >= 0; shift -= 8)
                stream.WriteByte((byte)(value >> shift));
        }

        /// <summary>
        /// Holds the state for one incoming chunk stream ID: the header fields inherited by later
        /// chunks, and the message currently being put together.
        /// </summary>
        private class ChunkStream
        {
            public uint TimeStamp;
            /// <summary>
            /// The last timestamp delta, which type 3 chunks that start a message add again.
            /// </summary>
            public uint Delta;
            public int Length;
            public int Type;
            public int StreamId;
            public bool Extended;
            public byte[] Payload;
            /// <summary>
            /// The number of payload bytes filled so far. The message is complete when this reaches
            /// Length.
            /// </summary>
            public int Received;
        }
    }
}
