/*
 * Wraps a packet whose format string is exactly "FLV4" as an FLV video tag. FlvVideoFormatHelper
 * maps that string to the VP6 codec when the header computes its codec byte.
 */
using System;
using MediaCommon;

namespace MediaCore.Multiplexer.Flv.Video
{
    public class FlvVP6VideoDataTag : FlvVideoDataTag
    {
        #region Class variables
        private readonly FlvVP6VideoDataTagHeader header;
        #endregion

        #region Constructors
        public FlvVP6VideoDataTag(VideoPacket videoPacket)
            : base(videoPacket)
        {
            if (videoPacket == null)
            {
                throw new ArgumentNullException("videoPacket");
            }

            if (videoPacket.VideoStreamFormat.Format != "FLV4")
            {
                throw new ArgumentException("Packet video format must be FLV4.");
            }

            // Built after the base constructor has stored the packet, which the header's
            // constructor reads through VideoPacket.
            header = new FlvVP6VideoDataTagHeader(this);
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
        /// Returns the same object as VideoHeader, typed as the VP6 header.
        /// </summary>
        public FlvVP6VideoDataTagHeader VP6VideoHeader
        {
            get
            {
                return header;
            }
        }
        #endregion
    }
}
