using System;

namespace SolbeVex.MediaProxy.Format
{
    /// <summary>
    /// The data of an FLV audio tag: the flags byte (codec, rate, size, channels), for AAC the
    /// packet type byte (0 = AudioSpecificConfig), then the codec payload.
    /// </summary>
    public class FlvAudioFrame : FlvFrame, IAudioFrame
    {
        private static readonly int[] Rates = { 5512, 11025, 22050, 44100 };

        public FlvAudioFrame(byte[] data, TimeSpan duration, uint timestamp, uint streamId)
            : base(data, duration, timestamp, streamId)
        {
        }

        /// <summary>
        /// Wraps a frame of another container: AAC (raw frame or AudioSpecificConfig) without its
        /// ADTS header, MPEG audio as the whole frame.
        /// </summary>
        public FlvAudioFrame(IAudioFrame frame)
        {
            if (frame.AudioFormat == AudioFormat.AAC)
            {
                // FLV always flags AAC as 44 kHz 16-bit stereo; the real values are in the config.
                data = new byte[frame.PayloadLength + 2];
                data[0] = (byte)((byte)AudioFormat.AAC | 0x0F);
                data[1] = (byte)(frame.IsHeader ? 0 : 1);
                Buffer.BlockCopy(frame.Payload, 0, data, 2, frame.PayloadLength);
            }
            else
            {
                var format = frame.AudioFormat == AudioFormat.MP3 && frame.SampleRate == 8000 ? AudioFormat.MP3_8k : frame.AudioFormat;
                int rate = frame.SampleRate >= 44100 ? 3 : frame.SampleRate >= 22050 ? 2 : frame.SampleRate >= 11025 ? 1 : 0;
                data = new byte[frame.FrameLength + 1];
                data[0] = (byte)((byte)format | rate << 2 | (frame.SampleSize == 16 ? 2 : 0) | (frame.Channels == 2 ? 1 : 0));
                Buffer.BlockCopy(frame.Frame, 0, data, 1, frame.FrameLength);
            }

            Duration = frame.Duration;
            Elapsed = frame.Elapsed;
            DecodeTimestamp = frame.DecodeTimestamp;
            PresentationTimestamp = frame.PresentationTimestamp;
            StreamId = frame.StreamId;
        }

        public AudioFormat AudioFormat
        {
            get { return (AudioFormat)(data[0] & 0xF0); }
        }

        public int SampleRate
        {
            get { return AudioFormat == AudioFormat.MP3_8k ? 8000 : Rates[(data[0] >> 2) & 0x03]; }
        }

        public int SampleSize
        {
            get { return (data[0] & 0x02) != 0 ? 16 : 8; }
        }

        public int Channels
        {
            get { return (data[0] & 0x01) + 1; }
        }

        public override bool IsHeader
        {
            get { return AudioFormat == AudioFormat.AAC && data[1] == 0; }
        }

        /// <summary>
        /// MPEG audio frames carry their own sync, so several can share one tag.
        /// </summary>
        public bool CanGroup
        {
            get { return AudioFormat == AudioFormat.MP3 || AudioFormat == AudioFormat.MP3_8k; }
        }

        /// <summary>
        /// Appends the payload of the next frame to this one, which then lasts as long as both.
        /// </summary>
        public void AddFrame(FlvAudioFrame frame)
        {
            var grouped = new byte[data.Length + frame.PayloadLength];
            Buffer.BlockCopy(data, 0, grouped, 0, data.Length);
            Buffer.BlockCopy(frame.data, frame.HeaderLength, grouped, data.Length, frame.PayloadLength);
            data = grouped;
            Duration += frame.Duration;
            Elapsed += frame.Elapsed;
        }

        public override int HeaderLength
        {
            get { return AudioFormat == AudioFormat.AAC ? 2 : 1; }
        }
    }
}
