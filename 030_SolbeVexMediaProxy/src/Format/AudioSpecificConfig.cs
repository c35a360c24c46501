/*
 * Represents an AAC AudioSpecificConfig, the short bit-packed record that describes an AAC stream.
 * It is either built from an object type, sample rate and channel count, or parsed from received
 * bytes. Both constructors leave the packed bytes in Frame and the decoded values in ObjectType,
 * SampleRate and Channels. The IAudioFrame members then expose the whole record as a header frame
 * whose payload is Frame. Bit packing goes through BitReaderWriter, and the rate and channel
 * tables through Mpeg.
 */
using System;
using SolbeVex.Common.IO;

namespace SolbeVex.MediaProxy.Format
{
    public class AudioSpecificConfig : IAudioFrame
    {
        /// <summary>
        /// Packs 13 bits into a fresh 2-byte array: 5 bits of object type at bit 0, the 4-bit
        /// frequency index at bit 5 and the 4-bit channel index at bit 9. The last 3 bits stay
        /// zero.
        /// </summary>
        public AudioSpecificConfig(AudioObjectType objectType, int sampleRate, int channels)
        {
            ObjectType = objectType;
            SampleRate = sampleRate;
            Channels = channels;

            Frame = new byte[2];
            BitReaderWriter.WriteBits(Frame, (int) objectType, 0, 5);
            int frequencyIndex = Mpeg.GetFrequencyIndex(sampleRate);
            BitReaderWriter.WriteBits(Frame, frequencyIndex, 5, 4);
            int channelIndex = Mpeg.GetChannelIndex(channels);
            BitReaderWriter.WriteBits(Frame, channelIndex, 9, 4);
        }

        /// <summary>
        /// Keeps the given array as Frame and reads fields at a running bit offset b. Parsing stops
        /// after the channel configuration, so the extension fields described above stay unread
        /// inside Frame.
        /// </summary>
        public AudioSpecificConfig(byte[] data)
        {
            /*
             * AudioObjectType       5/11    uimsbf
             * samplingFrequencyIndex    4   uimsbf
             * If (samplingFrequencyIndex ==0xf)
             {
             *   samplingFrequency        24   uimsbf
             * }
             * channelConfiguration     4   uimsbf
             * if(AudioObjectType ==5 || AudioObjectType==29)
             {
            *   extensionSamplingFrequencyIndex   4 uimsbf
            *   if (extensionSamplingFrequencyIndex ==0xf)
            *   {
            *       extensionSamplingFrequency      24  uimsbf
            *   }
            *   AudioObjectType=GetAudioObjectType();
            *   if (audioObjectType == 22)
            *   {
            *       extensionChannelconfiguration   4   uimsbf
            *   }
            * }
            * else
            * {
            *   extensionAudioObjectType=0
            * }
            * epConfig, only if (AudioObjectType == 17 || ...
             */

            Frame = data;

            int b = 0;
            int objType = BitReaderWriter.ReadBits(data, b, 5);
            b += 5;

            // Escape value 31 means the real type is 32 plus a further 6 bits; a 6-bit
            // value 0 gives 32.
            if (objType == 31)
            {
                // AAC Extended (iso14496-3:4.4.2.1)
                var i = BitReaderWriter.ReadBits(data, b, 6);
                objType = 32 + i;
                b += 6;
            }

            ObjectType = (AudioObjectType) objType;

            // Starts at bit 5, or at bit 11 after the escape above.
            int sampIndex = BitReaderWriter.ReadBits(data, b, 4);
            b += 4;

            // Index 15 means the rate is written out as an explicit 24-bit value instead of a
            // table index, which moves the channel field 24 bits further on.
            if (sampIndex == 15)
            {
                SampleRate = BitReaderWriter.ReadBits(data, b, 24);
                b += 24;
            }
            else
            {
                SampleRate = Mpeg.Frequencies[sampIndex];
            }

            int chanIndex = BitReaderWriter.ReadBits(data, b, 4);
            // The channel configuration is mapped through the Mpeg.Channels table rather than used
            // as a count.
            Channels = Mpeg.Channels[chanIndex];
        }

        public AudioFormat AudioFormat
        {
            get { return AudioFormat.AAC; }
        }

        public AudioObjectType ObjectType { get; private set; }

        public int SampleRate { get; private set; }

        public int SampleSize
        {
            get { return 16; }
        }

        public int Channels { get; private set; }

        public TimeSpan Elapsed { get; set; }

        public TimeSpan Duration
        {
            get { return TimeSpan.Zero; }
        }

        public TimeSpan DecodeTimestamp { get; set; }

        public TimeSpan PresentationTimestamp { get; set; }

        public int StreamId { get; set; }

        /// <summary>
        /// Always reported as a header frame, with the whole record as payload and an empty Header.
        /// </summary>
        public bool IsHeader
        {
            get { return true; }
        }

        public int HeaderLength
        {
            get { return 0; }
        }

        public byte[] Header
        {
            get { return new byte[0]; }
        }

        public int PayloadLength
        {
            get { return Frame.Length; }
        }

        public byte[] Payload
        {
            get { return Frame; }
        }

        /// <summary>
        /// Fixed at 2, while PayloadLength follows the actual array length.
        /// </summary>
        public int FrameLength
        {
            get { return 2; }
        }

        public byte[] Frame { get; private set; }
    }
}
