/*
 * Holds an FLV tag body in one byte array and hands out its parts as fresh copies. Header is the
 * first HeaderLength bytes, a count each subclass sets from the format; Payload is the rest and
 * Frame is the whole array.
 */
using System;

namespace SolbeVex.MediaProxy.Format
{
    /// <summary>
    /// The data of an FLV audio or video tag: the flags byte, the codec's extra header
    /// (HeaderLength bytes in all) and the payload.
    /// </summary>
    public abstract class FlvFrame : IMediaFrame
    {
        protected byte[] data;

        /// <summary>
        /// For subclasses that build data themselves, as FlvAudioFrame's converting constructor
        /// does; data stays null until they fill it.
        /// </summary>
        protected FlvFrame()
        {
        }

        protected FlvFrame(byte[] data, TimeSpan duration, uint timestamp, uint streamId)
        {
            this.data = data;
            Duration = duration;
            // The tag timestamp is in milliseconds, so 1500 gives 1.5 seconds; the presentation
            // time is set equal to it.
            DecodeTimestamp = TimeSpan.FromMilliseconds(timestamp);
            PresentationTimestamp = DecodeTimestamp;
            StreamId = (int)streamId;
        }

        public abstract bool IsHeader { get; }

        public abstract int HeaderLength { get; }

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

        /// <summary>
        /// Returns a new array, so callers cannot change data through Header, Payload or Frame.
        /// </summary>
        private byte[] Copy(int offset, int count)
        {
            var result = new byte[count];
            Buffer.BlockCopy(data, offset, result, 0, count);
            return result;
        }
    }
}
