using System;

namespace SolbeVex.MediaProxy.Format
{
    /// <summary>
    /// The data of an FLV video tag: the flags byte (frame type, codec), the codec's extra header
    /// (AVC: packet type and composition time; VP6: size adjustment) and the payload.
    /// </summary>
    public class FlvVideoFrame : FlvFrame, IVideoFrame
    {
        public FlvVideoFrame(byte[] data, TimeSpan duration, uint timestamp, uint streamId)
            : base(data, duration, timestamp, streamId)
        {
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
        public override bool IsHeader
        {
            get { return VideoFormat == VideoFormat.AVC && data[1] == 0; }
        }

        public override int HeaderLength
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
    }
}
