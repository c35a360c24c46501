/*
 * Writes the tag header for a metadata tag, containing only the common fields filled by
 * PopulateFlvTagHeaderStruct, packed and written as one buffer. The struct wraps nothing else, so
 * Size equals FlvTagHeader.BaseHeaderSize and the tag's DataSize is exactly the payload length.
 */
using System.IO;
using System.Runtime.InteropServices;
using MediaCore.Multiplexer.Flv.Base;
using SolbeVex.Common;

namespace MediaCore.Multiplexer.Flv.MetaData
{
    public class FlvMetaDataTagHeader : FlvTagHeader
    {
        #region Class variables
        /// <summary>
        /// Serialize builds its buffer from the same struct, which keeps Size in step with the
        /// number of bytes written.
        /// </summary>
        private static readonly uint structSize = (uint)Marshal.SizeOf(typeof(FlvMetaDataTagHeaderStruct));
        #endregion

        #region Constructors
        public FlvMetaDataTagHeader(FlvMetaDataTag flvMetaDataTag)
            : base(flvMetaDataTag)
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

            FlvMetaDataTagHeaderStruct metaDataTagHeaderStruct = new FlvMetaDataTagHeaderStruct();
            PopulateFlvTagHeaderStruct(ref metaDataTagHeaderStruct.FlvTagHeader, context);

            byte[] buffer = Utilities.StructureToByteArray(metaDataTagHeaderStruct);
            stream.Write(buffer, 0, buffer.Length);
        }
        #endregion

        #region Protected structures
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        protected struct FlvMetaDataTagHeaderStruct
        {
            public FlvTagHeaderStruct FlvTagHeader;
        }
        #endregion
    }
}
