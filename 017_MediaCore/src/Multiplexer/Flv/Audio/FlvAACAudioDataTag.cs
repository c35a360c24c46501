/*
 * Wraps an AAC audio packet as an FLV audio tag. The constructor rejects any packet whose stream
 * format string is not exactly "AAC". It then builds the AAC tag header, which serializes through
 * the shared tag-header code.
 */
using System;
using MediaCommon;
using MediaCommon.Audio;

namespace MediaCore.Multiplexer.Flv.Audio
{
    public class FlvAACAudioDataTag : FlvAudioDataTag
    {
        #region Class variables
        private readonly FlvAACAudioDataTagHeader header;
        #endregion

        #region Constructors
        /// <summary>
        /// The header is built only after the format check passes. It is given this tag and reads
        /// the tag's packet when it is serialized.
        /// </summary>
        public FlvAACAudioDataTag(AudioPacket audioPacket)
            : base(audioPacket)
        {
            if (audioPacket == null)
            {
                throw new ArgumentNullException("audioPacket");
            }

            if (audioPacket.AudioStreamFormat.Format != "AAC")
            {
                throw new ArgumentException("Packet audio format must be AAC.");
            }

            this.header = new FlvAACAudioDataTagHeader(this);
        }
        #endregion

        #region Overriden properties
        public override FlvAudioDataTagHeader AudioHeader
        {
            get
            {
                return this.header;
            }
        }
        #endregion

        #region Public properties
        /// <summary>
        /// Returns the same object as AudioHeader, typed as the AAC header.
        /// </summary>
        public FlvAACAudioDataTagHeader AACAudioHeader
        {
            get
            {
                return header;
            }
        }
        #endregion
    }
}
