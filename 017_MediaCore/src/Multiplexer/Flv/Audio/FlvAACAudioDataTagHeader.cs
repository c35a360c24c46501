/*
 * Writes the header of an AAC audio tag. The common tag fields are filled from the owning tag's
 * packet and the serialization context, followed by a fixed audio-flags byte and an AAC
 * packet-type byte. The packed structure is then written to the stream as one buffer. Size reports
 * the packed structure's byte count, which FlvTag adds to the payload length to get the tag size.
 */
using System.IO;
using System.Runtime.InteropServices;
using MediaCore.Multiplexer.Flv.Base;
using SolbeVex.Common;

namespace MediaCore.Multiplexer.Flv.Audio
{
    public class FlvAACAudioDataTagHeader : FlvAudioDataTagHeader
    {
        #region Constructors
        public FlvAACAudioDataTagHeader(FlvAACAudioDataTag aacAudioDataTag)
            : base(aacAudioDataTag)
        {
        }
        #endregion

        #region Overriden properties
        public override uint Size
        {
            get { return (uint)Marshal.SizeOf(typeof(FlvAACAudioDataTagHeaderStruct)); }
        }
        #endregion

        #region Overriden methods
        public override void Serialize(Stream stream, FlvSerializationContext context)
        {
            ValidateStream(stream);

            FlvAACAudioDataTagHeaderStruct aacAudioHeaderStruct = new FlvAACAudioDataTagHeaderStruct();
            PopulateFlvTagHeaderStruct(ref aacAudioHeaderStruct.FlvAudioDataTagHeader.FlvTagHeader, context);
            // The flags are the same constant combination for every packet; the packet's own
            // sample rate, sample size and channel count are not consulted.
            aacAudioHeaderStruct.FlvAudioDataTagHeader.AudioFlags = (byte)FlvAudioFormat.AAC |
                                                                    (byte)FlvAudioSampleRate.Rate44100Hz |
                                                                    (byte)FlvAudioSampleSize.Size16Bits |
                                                                    (byte)FlvAudioChannelCount.Stereo;
            aacAudioHeaderStruct.AACPacketType = 1;

            byte[] buffer = Utilities.StructureToByteArray(aacAudioHeaderStruct);
            stream.Write(buffer, 0, buffer.Length);
        }
        #endregion

        #region Protected structures
        /// <summary>
        /// Pack = 1 keeps the fields back to back, so the marshalled size that Size reports matches
        /// the bytes Serialize writes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        protected struct FlvAACAudioDataTagHeaderStruct
        {
            public FlvAudioDataTagHeaderStruct FlvAudioDataTagHeader;
            public byte AACPacketType;
        }
        #endregion
    }
}
