/*
 * Writes the header of an AVC video data tag: the common fields, a frame-type-and-codec byte
 * computed from the packet, an AVC packet type of 1 and a 24-bit composition time. It keeps its
 * own typed reference to the owning tag so it can read the packet's presentation and decode
 * timestamps.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using MediaCore.Multiplexer.Flv.Base;
using SolbeVex.Common;

namespace MediaCore.Multiplexer.Flv.Video
{
    public class FlvAVCVideoDataTagHeader : FlvVideoDataTagHeader
    {
        #region Class variables
        private static readonly uint structSize = (uint)Marshal.SizeOf(typeof(FlvAVCVideoDataTagHeaderStruct));

        private readonly FlvAVCVideoDataTag videoDataTag;
        #endregion

        #region Constructors
        public FlvAVCVideoDataTagHeader(FlvAVCVideoDataTag videoDataTag)
            : base(videoDataTag)
        {
            this.videoDataTag = videoDataTag;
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

            FlvAVCVideoDataTagHeaderStruct avcHeaderStruct = new FlvAVCVideoDataTagHeaderStruct();
            PopulateFlvTagHeaderStruct(ref avcHeaderStruct.FlvVideoDataTagHeader.FlvTagHeader, context);
            avcHeaderStruct.FlvVideoDataTagHeader.FrameTypeAndCodec = ComputeFrameTypeAndCodec();
            avcHeaderStruct.AVCPacketType = 1;
            // The composition time is the presentation start minus the decode start, in
            // milliseconds. A frame presented at 1.080 s and decoded at 1.000 s gives 80, which is
            // stored with its bytes swapped.
            TimeSpan composition = (videoDataTag.Packet.PresentationStartTimestamp - videoDataTag.Packet.DecodeStartTimestamp);
            ulong compositionLong = (ulong)(composition.Ticks/10000);
            avcHeaderStruct.CompositionTime = Int24.FromUInt64(compositionLong).ChangeEndianess();

            byte[] buffer = Utilities.StructureToByteArray(avcHeaderStruct);
            stream.Write(buffer, 0, buffer.Length);
        }
        #endregion

        #region Protected structures
        /// <summary>
        /// Packed so that the AVC fields follow the video header byte with no padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        protected struct FlvAVCVideoDataTagHeaderStruct
        {
            public FlvVideoDataTagHeaderStruct FlvVideoDataTagHeader;
            public byte AVCPacketType;
            public Int24 CompositionTime;
        }
        #endregion
    }
}
