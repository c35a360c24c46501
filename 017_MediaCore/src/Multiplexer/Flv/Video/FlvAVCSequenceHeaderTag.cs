using System;
using MediaCommon.Video;
using MediaCore.Multiplexer.Flv.Base;

namespace MediaCore.Multiplexer.Flv.Video
{
    /// <summary>
    /// Video tag that carries the AVC decoder configuration (the format's codec data), stamped at
    /// time zero; it should come before any AVC frame tags.
    /// </summary>
    public class FlvAVCSequenceHeaderTag : FlvTag
    {
        private readonly Packet packet;
        private readonly FlvAVCSequenceHeaderTagHeader header;

        public FlvAVCSequenceHeaderTag(VideoFormat videoStreamFormat, int streamId)
        {
            if (videoStreamFormat == null)
            {
                throw new ArgumentNullException("videoStreamFormat");
            }

            if (videoStreamFormat.Format != "avc1")
            {
                throw new ArgumentException("Video stream format must be avc1.");
            }

            header = new FlvAVCSequenceHeaderTagHeader(this);
            packet = new Packet { Payload = videoStreamFormat.ExtraData, StreamId = streamId };
        }

        public override FlvTagType TagType
        {
            get { return FlvTagType.Video; }
        }

        public override FlvTagHeader Header
        {
            get { return header; }
        }

        public override Packet Packet
        {
            get { return packet; }
        }
    }
}
