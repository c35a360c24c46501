using System;

namespace SolbeVex.MediaProxy.Format
{
    /// <summary>
    /// One FLV tag as sent: the 11-byte tag header, the frame's data and the 4-byte size of both.
    /// In adaptive streams the stream id field carries the frame's duration in milliseconds (2
    /// bytes) and its stream id (1 byte), the layout the Media Encoder writes; otherwise it is 0.
    /// </summary>
    public class FlvTag
    {
        public static readonly int HeaderSize = 11;
        public static readonly int FooterSize = 4;

        public FlvTag(FlvCuePoint cuePoint)
            : this(cuePoint, false)
        {
        }

        public FlvTag(IMediaFrame frame, bool isAdaptive)
            : this(frame, (uint)frame.DecodeTimestamp.TotalMilliseconds, isAdaptive)
        {
        }

        public FlvTag(IMediaFrame frame, uint timestamp, bool isAdaptive)
        {
            var cuePoint = frame as FlvCuePoint;
            if (cuePoint != null)
                TagType = cuePoint.IsCached ? FlvTagType.MetaCached : FlvTagType.Meta;
            else
                TagType = frame is IVideoFrame ? FlvTagType.Video : FlvTagType.Audio;
            StreamId = frame.StreamId;

            byte[] data = frame.Frame;
            int dataSize = data.Length;
            int tagSize = HeaderSize + dataSize;

            Bytes = new byte[tagSize + FooterSize];
            Bytes[0] = (byte)TagType;
            WriteBigEndian(dataSize, 1, 3);
            WriteBigEndian((int)(timestamp & 0xFFFFFF), 4, 3);
            Bytes[7] = (byte)(timestamp >> 24);
            if (isAdaptive)
            {
                WriteBigEndian((ushort)frame.Duration.TotalMilliseconds, 8, 2);
                Bytes[10] = (byte)StreamId;
            }
            Buffer.BlockCopy(data, 0, Bytes, HeaderSize, dataSize);
            WriteBigEndian(tagSize, tagSize, 4);
        }

        public FlvTagType TagType { get; private set; }

        public int StreamId { get; private set; }

        public byte[] Bytes { get; private set; }

        private void WriteBigEndian(int value, int offset, int count)
        {
            for (int i = count - 1; i >= 0; i--, value >>= 8)
                Bytes[offset + i] = (byte)value;
        }
    }
}
