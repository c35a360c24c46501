/*
 * Models an FLV audio tag around one audio packet. FlvAudioDataTag reports the audio tag type,
 * exposes the packet and leaves its header to a subclass. FlvAudioDataTagHeader writes the common
 * tag header plus one flags byte derived from the packet's stream format. Channel count, format,
 * sample rate and sample size are each mapped to an FLV enum, and any value outside the supported
 * set throws while serializing.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using MediaCommon;
using MediaCore.Multiplexer.Flv.Base;
using SolbeVex.Common;

namespace MediaCore.Multiplexer.Flv.Audio
{
    public abstract class FlvAudioDataTag : FlvTag
    {
        #region Members

        private readonly AudioPacket audioPacket;

        #endregion

        #region Constructor

        /// <summary>
        /// The packet cannot be replaced afterwards; subclasses read it through AudioPacket, for
        /// example when building their header.
        /// </summary>
        protected FlvAudioDataTag(AudioPacket audioPacket)
        {
            if (audioPacket == null)
            {
                throw new ArgumentNullException("audioPacket");
            }

            this.audioPacket = audioPacket;
        }

        #endregion

        #region FlvTag

        public override FlvTagType TagType
        {
            get { return FlvTagType.Audio; }
        }

        public override FlvTagHeader Header
        {
            // The base Header is answered by the subclass's AudioHeader, so a subclass must have
            // built its header before this is read.
            get { return AudioHeader; }
        }

        public override Packet Packet
        {
            get { return audioPacket; }
        }

        #endregion

        #region Properties

        public AudioPacket AudioPacket
        {
            get { return audioPacket; }
        }

        public abstract FlvAudioDataTagHeader AudioHeader { get; }

        #endregion
    }

    public class FlvAudioDataTagHeader : FlvTagHeader
    {
        #region Members

        private readonly AudioPacket audioPacket;

        #endregion

        #region Constructor

        /// <summary>
        /// Takes the packet from the tag, so the tag's constructor must already have stored it;
        /// FlvMP3AudioDataTag calls this after its base constructor has done so.
        /// </summary>
        public FlvAudioDataTagHeader(FlvAudioDataTag audioDataTag)
            : base(audioDataTag)
        {
            audioPacket = audioDataTag.AudioPacket;
        }

        #endregion

        #region FlvTagHeader

        public override uint Size
        {
            // One byte more than the shared header struct, since Pack = 1 adds no padding.
            get { return structSize; }
        }

        #endregion

        #region IFlvSerializable

        public override void Serialize(Stream stream, FlvSerializationContext context)
        {
            ValidateStream(stream);

            var header = new FlvAudioDataTagHeaderStruct();
            PopulateFlvTagHeaderStruct(ref header.FlvTagHeader, context);
            header.AudioFlags = ComputeAudioFlags();

            byte[] headerBuffer = Utilities.StructureToByteArray(header);
            stream.Write(headerBuffer, 0, headerBuffer.Length);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Maps the packet's stream format to four FLV enums and adds their byte values. For 2
        /// channels, MP3, 44100 Hz and 16 bits it returns Stereo + MP3 + Rate44100Hz + Size16Bits,
        /// cast to a byte. The format name is checked by FlvAudioFormatHelper, which throws on
        /// unknown names.
        /// </summary>
        protected byte ComputeAudioFlags()
        {
            FlvAudioChannelCount channelCount;
            switch (audioPacket.AudioStreamFormat.Channels)
            {
                case 1:
                    channelCount = FlvAudioChannelCount.Mono;
                    break;
                case 2:
                    channelCount = FlvAudioChannelCount.Stereo;
                    break;
                // Only mono and stereo are mapped; 0 or 6 channels throw.
                default:
                    throw new Exception("Unsupported channel count: " + audioPacket.AudioStreamFormat.Channels);
            }
            FlvAudioFormat audioFormat = FlvAudioFormatHelper.GetAudioFormat(((MediaFormat) audioPacket.AudioStreamFormat).Format);
            FlvAudioSampleRate sampleRate;
            // Only 5512, 11025, 22050 and 44100 Hz are accepted; 48000 Hz audio throws here.
            switch (audioPacket.AudioStreamFormat.Sampling)
            {
                case 5512:
                    sampleRate = FlvAudioSampleRate.Rate5512Hz;
                    break;
                case 11025:
                    sampleRate = FlvAudioSampleRate.Rate11025Hz;
                    break;
                case 22050:
                    sampleRate = FlvAudioSampleRate.Rate22050Hz;
                    break;
                case 44100:
                    sampleRate = FlvAudioSampleRate.Rate44100Hz;
                    break;
                default:
                    throw new Exception("Unsupported sample rate: " + audioPacket.AudioStreamFormat.Sampling);
            }
            FlvAudioSampleSize sampleSize;
            switch (audioPacket.AudioStreamFormat.Bits)
            {
                case 8:
                    sampleSize = FlvAudioSampleSize.Size8Bits;
                    break;
                case 16:
                    sampleSize = FlvAudioSampleSize.Size16Bits;
                    break;
                // Bit depths other than 8 or 16, such as 24, throw.
                default:
                    throw new Exception("Unsupported sample size: " + audioPacket.AudioStreamFormat.Bits);
            }

            // Each switch either sets its variable or throws, so all four values are assigned by
            // this point.
            return (byte) ((byte) channelCount + (byte) audioFormat + (byte) sampleRate + (byte) sampleSize);
        }

        #endregion

        #region Structure

        private static readonly uint structSize =
            (uint) Marshal.SizeOf(typeof (FlvAudioDataTagHeaderStruct));

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        protected struct FlvAudioDataTagHeaderStruct
        {
            #region Members

            public FlvTagHeaderStruct FlvTagHeader;
            public byte AudioFlags;

            #endregion
        }


        #endregion
    }
}
