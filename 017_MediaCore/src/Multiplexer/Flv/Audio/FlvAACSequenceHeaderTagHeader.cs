/*
 * Writes the tag header for an AAC sequence header tag: the shared FLV tag header fields, followed
 * by a fixed audio flags byte and an AAC packet type of zero.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using MediaCore.Multiplexer.Flv.Base;
using SolbeVex.Common;

namespace MediaCore.Multiplexer.Flv.Audio
{
    public class FlvAACSequenceHeaderTagHeader : FlvTagHeader
    {
        #region Constructor

        public FlvAACSequenceHeaderTagHeader(FlvAACSequenceHeaderTag aacSequenceHeaderTag)
            : base(aacSequenceHeaderTag)
        {
        }

        #endregion

        #region FlvTagHeader

        /// <summary>
        /// Pack = 1 leaves no padding, so this is the marshaled size of FlvTagHeaderStruct plus the
        /// two single bytes.
        /// </summary>
        public override uint Size
        {
            get { return structSize; }
        }

        #endregion

        #region IFlvSerializable

        public override void Serialize(Stream stream, FlvSerializationContext context)
        {
            ValidateStream(stream);

            var header = new FlvAACSequenceHeaderTagHeaderStruct();
            // PopulateFlvTagHeaderStruct fills the embedded common header by reference, so the
            // whole struct can then be written.
            PopulateFlvTagHeaderStruct(ref header.FlvTagHeader, context);
            header.AudioFlags = 0xAF; //10101111 ADTS AAC Stereo 44.1Khz 16bits
            header.AACPacketType = 0x00; // AAC Sequence Header

            byte[] headerBuffer = Utilities.StructureToByteArray(header);
            stream.Write(headerBuffer, 0, headerBuffer.Length);
        }

        #endregion

        #region Structure

        private static readonly uint structSize =
            (uint) Marshal.SizeOf(typeof (FlvAACSequenceHeaderTagHeaderStruct));

        /// <summary>
        /// Field order here is the byte order written: common header, flags, packet type.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        protected struct FlvAACSequenceHeaderTagHeaderStruct
        {
            #region Members

            public FlvTagHeaderStruct FlvTagHeader;
            public byte AudioFlags;
            public byte AACPacketType;

            #endregion
        }

        #endregion
    }
}
