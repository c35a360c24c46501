/*
 * Builds the FLV audio tag that carries an AAC stream's extra data. After checking that the format
 * is non-null and exactly "AAC", it pairs a sequence-header tag header with a packet made from the
 * format and stream id. The inherited Size and Serialize use these two, so the tag's length is the
 * header size plus the extra-data length.
 */
using System;
using MediaCommon.Audio;
using MediaCore.Multiplexer.Flv.Base;

namespace MediaCore.Multiplexer.Flv.Audio
{
    public class FlvAACSequenceHeaderTag : FlvTag
    {
        #region Class variables
        private readonly FlvAACSequenceHeaderPacket aacSequenceHeaderPacket;
        private readonly FlvAACSequenceHeaderTagHeader header;
        #endregion

        #region Constructors
        public FlvAACSequenceHeaderTag(AudioFormat audioStreamFormat, int streamId)
        {
            if (audioStreamFormat == null)
            {
                throw new ArgumentNullException("audioStreamFormat");
            }

            if (audioStreamFormat.Format != "AAC")
            {
                throw new ArgumentException("Audio stream format must be AAC.");
            }

            header = new FlvAACSequenceHeaderTagHeader(this);
            aacSequenceHeaderPacket = new FlvAACSequenceHeaderPacket(audioStreamFormat, streamId);
        }
        #endregion

        #region Overriden properties
        public override FlvTagType TagType
        {
            get
            {
                return FlvTagType.Audio;
            }
        }

        public override FlvTagHeader Header
        {
            get
            {
                return header;
            }
        }

        /// <summary>
        /// FlvTag.Size reads this packet's payload, so the length of the extra data decides the
        /// tag's size and data size.
        /// </summary>
        public override Packet Packet
        {
            get
            {
                return aacSequenceHeaderPacket;
            }
        }
        #endregion
    }
}
