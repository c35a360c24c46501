/*
 * Common part of every tag header. PopulateFlvTagHeaderStruct fills the shared fields from the
 * owning tag: type, data size, the decode timestamp in milliseconds split into a 24-bit field and
 * an extended byte, stream id and duration. Subclasses embed the filled struct as the first field
 * of their own packed structs before writing them.
 */
using System;
using System.Runtime.InteropServices;
using SolbeVex.Common;

namespace MediaCore.Multiplexer.Flv.Base
{
    public abstract class FlvTagHeader : FlvBase
    {
        #region Baser header size
        /// <summary>
        /// Byte count of the shared fields alone; FlvTag.DataSize subtracts it from the full tag
        /// size.
        /// </summary>
        public static uint BaseHeaderSize = (uint)Marshal.SizeOf(typeof(FlvTagHeaderStruct));
        #endregion

        #region Private variables
        private readonly FlvTag flvTag;
        #endregion

        #region Constructors
        protected FlvTagHeader(FlvTag flvTag)
        {
            this.flvTag = flvTag;
        }
        #endregion

        #region Protected methods
        protected void PopulateFlvTagHeaderStruct(ref FlvTagHeaderStruct headerStruct, FlvSerializationContext context)
        {
            TimeSpan decodeTimestamp = flvTag.Packet.DecodeStartTimestamp - context.DecodeTimestampOffset;
            // A tick is 100 ns, so dividing by 10000 gives milliseconds. For example, 16909060 ms
            // is 0x01020304, and the shift below puts bits 24 to 31 (here 0x01) into the extended
            // byte.
            ulong decodeVal = (ulong)decodeTimestamp.Ticks/10000;
            UInt24 decodeTimestampForUI24 = UInt24.FromUInt64(decodeVal).ChangeEndianess();
            byte decodeTimestampExtended = (byte)(decodeVal >> 24);

            headerStruct.TagType = (byte)flvTag.TagType;
            headerStruct.DataSize = UInt24.FromUInt32(flvTag.DataSize).ChangeEndianess();
            headerStruct.Timestamp = decodeTimestampForUI24;
            headerStruct.TimestampExtended = decodeTimestampExtended;
            headerStruct.StreamId = (byte)flvTag.Packet.StreamId;
            // The fractional part of the millisecond duration is dropped by the cast before the
            // bytes are swapped.
            headerStruct.Duration = ConvertToBigEndian((UInt16) flvTag.Packet.DecodeDuration.TotalMilliseconds);
        }
        #endregion

        #region Protected structures
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        protected struct FlvTagHeaderStruct
        {
            public byte TagType;
            public UInt24 DataSize;
            public UInt24 Timestamp;
            public byte TimestampExtended;
            public ushort Duration;
            public byte StreamId;
        }
        #endregion
    }
}
