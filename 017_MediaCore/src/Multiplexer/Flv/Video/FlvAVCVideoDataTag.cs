/*
 * Wraps an AVC video packet as an FLV video tag. The base constructor stores the packet, this
 * constructor checks that the format string is exactly "avc1", and then the AVC header is built.
 */
using System;
using MediaCommon;

namespace MediaCore.Multiplexer.Flv.Video
{
    public class FlvAVCVideoDataTag : FlvVideoDataTag
    {
        #region Class variables
        private readonly FlvAVCVideoDataTagHeader header;
        #endregion

        #region Constructors
        public FlvAVCVideoDataTag(VideoPacket videoPacket)
            : base(videoPacket)
        {
            if (videoPacket == null)
            {
                throw new ArgumentNullException("videoPacket");
            }

            if (videoPacket.VideoStreamFormat.Format != "avc1")
            {
                throw new ArgumentException("Packet video inputFormat must be avc1.");
            }

            // The header must be built after the base constructor has run, because the header's
            // constructor reads VideoPacket from this tag.
            header = new FlvAVCVideoDataTagHeader(this);
        }
        #endregion

        #region Overriden properties
        public override FlvVideoDataTagHeader VideoHeader
        {
            get
            {
                return header;
            }
        }
        #endregion

        #region Public properties
        /// <summary>
        /// Returns the same object as VideoHeader, typed as the AVC header.
        /// </summary>
        public FlvAVCVideoDataTagHeader AVCVideoHeader
        {
            get
            {
                return header;
            }
        }
        #endregion
    }
}
