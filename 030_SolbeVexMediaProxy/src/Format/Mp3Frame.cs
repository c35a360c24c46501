/*
 * Copies an MPEG audio header and the frame's content into one array, so the frame can be passed
 * on as an IAudioFrame. Every read of Header, Payload or Frame slices that array into a new array.
 * All lengths come from the header. For example, 128 kbit/s at 44100 Hz, layer III, with no
 * padding and no CRC gives 4 + 413 = 417 bytes.
 */
using System;

namespace SolbeVex.MediaProxy.Format
{
    /// <summary>
    /// An MPEG audio frame: its header bytes and its content, as read from a raw source.
    /// </summary>
    public struct Mp3Frame : IAudioFrame
    {
        /// <summary>
        /// Copies of this struct share this array, because only the reference is copied. The shown
        /// code never writes to it after construction.
        /// </summary>
        private readonly byte[] frame;

        public Mp3Frame(MpegAudioHeader header, byte[] data, TimeSpan presentationTimestamp)
            : this()
        {
            HeaderLength = header.HeaderLength;
            PayloadLength = header.ContentLength;
            FrameLength = HeaderLength + PayloadLength;

            frame = new byte[FrameLength];
            Buffer.BlockCopy(header.HeaderBytes, 0, frame, 0, HeaderLength);
            // data must hold at least ContentLength bytes starting at index 0. Only that many
            // bytes are taken from it.
            Buffer.BlockCopy(data, 0, frame, HeaderLength, PayloadLength);

            // Audio frames are not reordered, so the decode time and the presentation time start
            // out equal.
            DecodeTimestamp = presentationTimestamp;
            PresentationTimestamp = presentationTimestamp;
            // For example, 1152 samples at 44100 Hz gives 261224 ticks, about 26.1 ms.
            Duration = header.Duration;
            SampleRate = header.SampleRate;
            Channels = header.Channels;
            // The header has no sample size, so 16 bits is assumed.
            SampleSize = 16;
        }

        public int HeaderLength { get; private set; }

        public byte[] Header
        {
            get { return Copy(0, HeaderLength); }
        }

        public int PayloadLength { get; private set; }

        public byte[] Payload
        {
            get { return Copy(HeaderLength, PayloadLength); }
        }

        public int FrameLength { get; private set; }

        public byte[] Frame
        {
            get { return Copy(0, FrameLength); }
        }

        /// <summary>
        /// The settable members change only the copy of the struct they are set on.
        /// </summary>
        public TimeSpan Elapsed { get; set; }

        public TimeSpan Duration { get; private set; }

        public TimeSpan DecodeTimestamp { get; set; }

        public TimeSpan PresentationTimestamp { get; set; }

        public int StreamId { get; set; }

        public bool IsHeader
        {
            get { return false; }
        }

        public AudioFormat AudioFormat
        {
            get { return AudioFormat.MP3; }
        }

        public int SampleRate { get; private set; }

        public int SampleSize { get; private set; }

        public int Channels { get; private set; }

        private byte[] Copy(int offset, int count)
        {
            // Each call allocates a new array, so changing a returned array never changes frame.
            var result = new byte[count];
            Buffer.BlockCopy(frame, offset, result, 0, count);
            return result;
        }
    }
}
