/*
 * Writes the header shared by FLV video tags: the common fields plus one byte that combines frame
 * type and codec. It also provides ComputeFrameTypeAndCodec to subclasses that append
 * codec-specific fields. The packet is captured from the tag at construction, so the tag must
 * already hold it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using MediaCore.Multiplexer.Flv.Base;
using MediaCommon;
using SolbeVex.Common;

namespace MediaCore.Multiplexer.Flv.Video
{
    public class FlvVideoDataTagHeader : FlvTagHeader
    {
        #region Class variables
        private static readonly uint structSize = (uint)Marshal.SizeOf(typeof(FlvVideoDataTagHeaderStruct));

        private readonly VideoPacket videoPacket;
        #endregion

        #region Constructors
        public FlvVideoDataTagHeader(FlvVideoDataTag videoDataTag)
            : base(videoDataTag)
        {
            videoPacket = videoDataTag.VideoPacket;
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

            FlvVideoDataTagHeaderStruct videoDataHeaderStruct = new FlvVideoDataTagHeaderStruct();
            PopulateFlvTagHeaderStruct(ref videoDataHeaderStruct.FlvTagHeader, context);
            videoDataHeaderStruct.FrameTypeAndCodec = ComputeFrameTypeAndCodec();

            byte[] buffer = Utilities.StructureToByteArray(videoDataHeaderStruct);
            stream.Write(buffer, 0, buffer.Length);
        }
        #endregion

        #region Protected methods
        /// <summary>
        /// Maps I-frames to key frames and both B- and P-frames to inter frames, then adds the
        /// codec value for the packet's format string. Any other frame type throws, and so does a
        /// format the helper does not know.
        /// </summary>
        protected byte ComputeFrameTypeAndCodec()
        {
            FlvVideoFrameType frameTypeFlags;
            switch (videoPacket.VideoFrameType)
            {
                case VideoFrameType.IFrame:
                    frameTypeFlags = FlvVideoFrameType.KeyFrame;
                    break;
                case VideoFrameType.BFrame:
                case VideoFrameType.PFrame:
                    frameTypeFlags = FlvVideoFrameType.InterFrame;
                    break;
                default:
                    throw new Exception("Unsupported video frame type: " + videoPacket.VideoFrameType);
            }

            FlvVideoFormat codec = FlvVideoFormatHelper.GetVideoFormat(videoPacket.VideoStreamFormat.Format);
            // The result is the arithmetic sum of the two enum values.
            return (byte)((byte) frameTypeFlags + (byte) codec);
        }
        #endregion

        #region Protected structures
        /// <summary>
        /// Embedded as the first field of the VP6 and AVC header structs, so its packed layout is
        /// the prefix of theirs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        protected struct FlvVideoDataTagHeaderStruct
        {
            public FlvTagHeaderStruct FlvTagHeader;
            public byte FrameTypeAndCodec;
        }
        #endregion
    }
}
