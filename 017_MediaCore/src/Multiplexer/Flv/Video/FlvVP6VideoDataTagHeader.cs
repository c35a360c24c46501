/*
 * Writes the header of a VP6 video tag: the common fields and the frame-type-and-codec byte from
 * the video header, then one more byte, always 0, for the horizontal/vertical adjustment. Size is
 * the packed struct's length, so the tag's data size counts these two extra bytes plus the
 * payload.
 */
using System.IO;
using System.Runtime.InteropServices;
using MediaCore.Multiplexer.Flv.Base;
using SolbeVex.Common;

namespace MediaCore.Multiplexer.Flv.Video
{
    public class FlvVP6VideoDataTagHeader : FlvVideoDataTagHeader
    {
        #region Class variables
        private static readonly uint structSize = (uint)Marshal.SizeOf(typeof(FlvVP6VideoDataTagHeaderStruct));
        #endregion

        #region Constructors
        public FlvVP6VideoDataTagHeader(FlvVP6VideoDataTag videoDataTag)
            : base(videoDataTag)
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

            FlvVP6VideoDataTagHeaderStruct vp6HeaderStruct = new FlvVP6VideoDataTagHeaderStruct();
            // The struct's field named FlvTagHeader is the whole video header struct, which is why
            // the name appears twice to reach the common fields inside it.
            PopulateFlvTagHeaderStruct(ref vp6HeaderStruct.FlvTagHeader.FlvTagHeader, context);
            vp6HeaderStruct.FlvTagHeader.FrameTypeAndCodec = ComputeFrameTypeAndCodec();
            vp6HeaderStruct.HorizontalVerticalAdjustment = 0;

            byte[] buffer = Utilities.StructureToByteArray(vp6HeaderStruct);
            stream.Write(buffer, 0, buffer.Length);
        }
        #endregion

        #region Protected structures
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        protected struct FlvVP6VideoDataTagHeaderStruct
        {
            public FlvVideoDataTagHeaderStruct FlvTagHeader;
            public byte HorizontalVerticalAdjustment;
        }
        #endregion
    }
}
