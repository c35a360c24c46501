using System;

namespace SolbeVex.MediaProxy.Format
{
    /// <summary>
    /// The data of an FLV video tag: the flags byte (frame type, codec), the codec's extra header
    /// (AVC: packet type and composition time; VP6: size adjustment) and the payload.
    /// </summary>
    public class FlvVideoFrame : IVideoFrame
    {
        private readonly byte[] data;

        public FlvVideoFrame(byte[] data, TimeSpan duration, uint timestamp, uint streamId)
        {
            this.data = data;
            Duration = duration;
            DecodeTimestamp = TimeSpan.FromMilliseconds(timestamp);
            PresentationTimestamp = DecodeTimestamp;
            StreamId = (int)streamId;

            // AVC frames are shown a signed 24-bit number of milliseconds after they are decoded.
            if (VideoFormat == VideoFormat.AVC)
                PresentationTimestamp += TimeSpan.FromMilliseconds(((data[2] << 24) | (data[3] << 16) | (data[4] << 8)) >> 8);

            switch (FlvFrameType)
            {
                case FlvFrameType.KeyFrame:
                case FlvFrameType.GeneratedKeyframe:
                    VideoFrameType = VideoFrameType.IFrame;
                    break;
                case FlvFrameType.InterFrame:
                case FlvFrameType.Disposable:
                    VideoFrameType = VideoFrameType.PFrame;
                    break;
            }
        }

        public FlvFrameType FlvFrameType
        {
            get { return (FlvFrameType)(data[0] & 0xF0); }
        }

        public VideoFormat VideoFormat
        {
            get { return (VideoFormat)(data[0] & 0x0F); }
        }

        /// <summary>
        /// Readers mark frames shown before an earlier-decoded one as B-frames.
        /// </summary>
        public VideoFrameType VideoFrameType { get; set; }

        /// <summary>
        /// True for the AVC decoder configuration (packet type 0).
        /// </summary>
        public bool IsHeader
        {
            get { return VideoFormat == VideoFormat.AVC && data[1] == 0; }
        }

        public int HeaderLength
        {
            get
            {
                switch (VideoFormat)
                {
                    case VideoFormat.AVC:
                    case VideoFormat.VP6_alpha:
                        return 5;
                    case VideoFormat.VP6:
                        return 2;
                    default:
                        return 1;
                }
            }
        }

        public byte[] Header
        {
            get { return Copy(0, HeaderLength); }
        }

        public int PayloadLength
        {
            get { return data.Length - HeaderLength; }
        }

        public byte[] Payload
        {
            get { return Copy(HeaderLength, PayloadLength); }
        }

        public int FrameLength
        {
            get { return data.Length; }
        }

        public byte[] Frame
        {
            get { return Copy(0, data.Length); }
        }

        public TimeSpan Elapsed { get; set; }

        public TimeSpan Duration { get; set; }

        public TimeSpan DecodeTimestamp { get; set; }

        public TimeSpan PresentationTimestamp { get; set; }

        public int StreamId { get; set; }

        private byte[] Copy(int offset, int count)
        {
            var result = new byte[count];
            Buffer.BlockCopy(data, offset, result, 0, count);
            return result;
        }
    }
}
