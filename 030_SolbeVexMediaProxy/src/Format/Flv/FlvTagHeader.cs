/*
 * Decodes one 11-byte FLV tag header from a stream into the tag type, payload size, 32-bit
 * timestamp and stream id. Instances are only built by Deserialize, so every property reflects
 * bytes actually read.
 */
using System.IO;
using System.Runtime.InteropServices;
using SolbeVex.Common;
using SolbeVex.Common.IO.Streams;

namespace SolbeVex.MediaProxy.Format.Flv
{
    public class FlvTagHeader
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        protected struct FlvTagHeaderStruct
        {
            public FlvTagType TagType;
            public UInt24 DataSize; // Do not modify structure size. This maps unsigned 3 byte integer
            public UInt24 Timestamp;
            public byte TimestampExtended;
            public UInt24 StreamId;
        } // 11 bytes

        private FlvTagHeader()
        {
        }

        public FlvTagType TagType
        {
            get;
            private set;
        }

        public uint DataSize
        {
            get;
            private set;
        }

        public uint Timestamp
        {
            get;
            private set;
        }

        public uint StreamId
        {
            get;
            private set;
        }

        public uint Size
        {
            get { return BaseHeaderSize; }
        }

        /// <summary>
        /// Marshalled size of the packed struct. FlvMediaReader adds it to DataSize when checking
        /// each tag's PreviousTagSize trailer.
        /// </summary>
        public static uint BaseHeaderSize
        {
            get { return (uint) Marshal.SizeOf(typeof(FlvTagHeaderStruct)); }
        }

        public static FlvTagHeader Deserialize(Stream stream)
        {
            var buffer = new byte[BaseHeaderSize];
            // All 11 bytes must be read; a short stream ends in an exception from ReadWholeArray.
            stream.ReadWholeArray(buffer);

            var flvTagHeader = Utilities.ByteArrayToStructure<FlvTagHeaderStruct>(buffer);

            return new FlvTagHeader
                   {
                       TagType = flvTagHeader.TagType,
                       DataSize = flvTagHeader.DataSize.ToUInt32B(),
                       Timestamp = flvTagHeader.Timestamp.ToUInt32B() | (uint) flvTagHeader.TimestampExtended << 24,
                       StreamId = flvTagHeader.StreamId.ToUInt32B()
                   };
        }
    }
}
