/*
 * An FLV audio tag that accepts only packets whose format name is exactly "MP3" and uses the
 * generic audio header with one flags byte.
 */
using System;
using MediaCommon;

namespace MediaCore.Multiplexer.Flv.Audio
{
    public class FlvMP3AudioDataTag : FlvAudioDataTag
    {
        #region Members

        private readonly FlvAudioDataTagHeader header;

        #endregion

        #region Constructor

        public FlvMP3AudioDataTag(AudioPacket audioPacket)
            : base(audioPacket)
        {
            if (audioPacket == null)
            {
                throw new ArgumentNullException("audioPacket");
            }
            if (((MediaFormat) audioPacket.AudioStreamFormat).Format != "MP3")
            {
                throw new ArgumentException("Packet audio format must be MP3.");
            }

            // Built last, after the base constructor has stored the packet that the header
            // constructor reads from this tag.
            header = new FlvAudioDataTagHeader(this);
        }

        #endregion

        #region FlvAudioDataTag

        public override FlvAudioDataTagHeader AudioHeader
        {
            get { return header; }
        }

        #endregion
    }
}
