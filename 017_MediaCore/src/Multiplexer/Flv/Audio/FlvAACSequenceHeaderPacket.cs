/*
 * Carries an AAC stream's extra data as a packet with all four timestamps at zero. Its decode
 * start, and so its tag-header timestamp before the context offset is subtracted, is zero.
 */
using System;
using MediaCommon.Audio;

namespace MediaCore.Multiplexer.Flv.Audio
{
    public class FlvAACSequenceHeaderPacket : Packet
    {
        #region Constructors
        public FlvAACSequenceHeaderPacket(AudioFormat audioStreamFormat, int streamId)
        {
            PresentationStartTimestamp = TimeSpan.Zero;
            PresentationEndTimestamp = TimeSpan.Zero;
            DecodeEndTimestamp = TimeSpan.Zero;
            DecodeStartTimestamp = TimeSpan.Zero;
            Payload = audioStreamFormat.ExtraData;
            StreamId = streamId;
        }
        #endregion
    }
}
