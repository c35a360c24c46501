/*
 * Writes the header of the AVC tag that carries the decoder configuration. It writes the common
 * fields from the owning tag, then a fixed frame-type-and-codec byte, an AVC packet type of 0 and
 * a composition time of 0. Unlike the data-tag headers, nothing here depends on the packet's frame
 * type or presentation time.
 */
using System.IO;
using System.Runtime.InteropServices;
using MediaCore.Multiplexer.Flv.Base;
using SolbeVex.Common;

namespace MediaCore.Multiplexer.Flv.Video
{
    public class FlvAVCSequenceHeaderTagHeader : FlvTagHeader
    {
        #region Class variables
        private static readonly uint structSize = (uint)Marshal.SizeOf(typeof(FlvAVCSequenceHeaderTagHeaderStruct));
        #endregion

        #region Constructors
        public FlvAVCSequenceHeaderTagHeader(FlvAVCSequenceHeaderTag avcSequenceHeaderTag)
            : base(avcSequenceHeaderTag)
        {
        }
        #endregion

        #region Overriden properties
        public override uint Size
        {
            get { return structSize; }
        }
        #endregion

        #region Overriden methods
        public override void Serialize(Stream stream, FlvSerializationContext context)
        {
            ValidateStream(stream);

            FlvAVCSequenceHeaderTagHeaderStruct avcHeaderStruct = new FlvAVCSequenceHeaderTagHeaderStruct();
            PopulateFlvTagHeaderStruct(ref avcHeaderStruct.FlvTagHeader, context);
            // This byte is a constant here, while the data-tag headers compute it from the
            // packet's frame type and format.
            avcHeaderStruct.FrameTypeAndCodec = 0x17;
            avcHeaderStruct.AVCPacketType = 0;
            // Zero reads the same in either byte order, so no endianness change is needed, unlike
            // in the AVC data-tag header.
            avcHeaderStruct.CompositionTime = Int24.FromInt32(0);

            byte[] buffer = Utilities.StructureToByteArray(avcHeaderStruct);
            stream.Write(buffer, 0, buffer.Length);
        }
        #endregion

        #region Protected structures
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        protected struct FlvAVCSequenceHeaderTagHeaderStruct
        {
            public FlvTagHeaderStruct FlvTagHeader;
            public byte FrameTypeAndCodec;
            public byte AVCPacketType;
            public Int24 CompositionTime;
        }
        #endregion
    }
}
