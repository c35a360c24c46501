using System;

namespace SolbeVex.MediaProxy.Format
{
    /// <summary>
    /// The second byte of an MMS-over-HTTP framing header ('$' then this letter).
    /// </summary>
    public enum MmsPacketType : byte
    {
        StreamChange = (byte)'C',
        Data = (byte)'D',
        End = (byte)'E',
        Header = (byte)'H',
        Metadata = (byte)'M',
        PacketPair = (byte)'P'
    }

    /// <summary>
    /// Framing header of application/x-mms-framed streams: '$', the packet type, a little-endian
    /// length of everything after these 4 bytes, then an extended header of 8 bytes for ASF header
    /// and data packets or 4 bytes for the others.
    /// </summary>
    public struct MmsHeader
    {
        public static readonly int MaxHeaderLength = 12;

        private readonly byte[] bytes;

        public MmsHeader(byte[] header)
        {
            var type = (MmsPacketType)header[1];
            int length = type == MmsPacketType.Header || type == MmsPacketType.Data ? 12 : 8;
            bytes = new byte[length];
            Buffer.BlockCopy(header, 0, bytes, 0, length);
        }

        public byte[] HeaderBytes
        {
            get { return bytes; }
        }

        public int HeaderLength
        {
            get { return bytes.Length; }
        }

        public MmsPacketType PacketType
        {
            get { return (MmsPacketType)bytes[1]; }
        }

        public int FrameLength
        {
            get { return 4 + (bytes[2] | (bytes[3] << 8)); }
        }

        public int PayloadLength
        {
            get { return FrameLength - HeaderLength; }
        }
    }
}
