/*
 * Checks the byte-order layer of the marshalling code. It covers the Big and Little
 * EndianBitConverter instances on raw arrays, EndianBinaryWriter and EndianBinaryReader on a
 * shared record, and the custom marshalers that move values and objects to unmanaged memory and
 * back. The test releases each native buffer or handle those marshalers hand out.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SolbeVex.Common.IO;
using SolbeVex.Common.Marshalling;
using Xunit;

namespace SolbeVex.Common.Tests
{
    public class MarshallingTests
    {
        [Fact]
        public void ConvertersWriteAndReadTheirByteOrder()
        {
            Assert.Equal(new byte[] { 0x01, 0x02 }, EndianBitConverter.Big.GetBytes((ushort) 0x0102));
            Assert.Equal(new byte[] { 0x02, 0x01 }, EndianBitConverter.Little.GetBytes((ushort) 0x0102));
            Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0x78 }, EndianBitConverter.Big.GetBytes(0x12345678u));

            var data = new byte[] { 0xFF, 0xFF, 0xFF, 0xFE, 0x00 };
            // Big-endian FF FF FF FE is 0xFFFFFFFE, which as a signed int is -2; the little-endian
            // read below takes the same four bytes reversed.
            Assert.Equal(-2, EndianBitConverter.Big.ToInt32(data, 0));
            Assert.Equal(0xFEFFFFFFu, EndianBitConverter.Little.ToUInt32(data, 0));
            // Offset 2 picks the pair FF FE, and 0xFFFE read as a short is -2.
            Assert.Equal((short) -2, EndianBitConverter.Big.ToInt16(data, 2));
            Assert.Equal(-1.5, EndianBitConverter.Big.ToDouble(EndianBitConverter.Big.GetBytes(-1.5), 0));
            // -1.5 has sign bit 1, biased exponent 0x3FF and binary fraction .1, which pack to
            // 0xBFF8000000000000, stored high byte first.
            Assert.Equal(new byte[] { 0xBF, 0xF8, 0, 0, 0, 0, 0, 0 }, EndianBitConverter.Big.GetBytes(-1.5));
            // Four bytes from offset 2 would need indexes 2 to 5, but the array ends at index 4.
            Assert.Throws<ArgumentOutOfRangeException>(() => EndianBitConverter.Big.ToUInt32(data, 2));
        }

        [Fact]
        public void BinaryWriterAndReaderRoundTripBigEndianValues()
        {
            var stream = new MemoryStream();
            using (var writer = new EndianBinaryWriter(EndianBitConverter.Big, stream))
            {
                writer.Write((byte) 2);
                writer.Write((ushort) 5);
                // Substring keeps "héll", which is five bytes in UTF-8 because é is C3 A9. The
                // expected bytes below show the string goes out with no prefix, so the ushort 5
                // written before it is the test's own length field.
                writer.Write("héllo".Substring(0, 4));
                writer.Write(12.25);
                writer.Write(true);
                writer.Write((uint) 0xA0B0C0D0);
                writer.Write((short) -3);
            }
            var bytes = stream.ToArray();
            Assert.Equal(new byte[] { 2, 0, 5, (byte) 'h', 0xC3, 0xA9, (byte) 'l', (byte) 'l' }, bytes.Take(8).ToArray());

            using (var reader = new EndianBinaryReader(EndianBitConverter.Big, new MemoryStream(bytes)))
            {
                Assert.Equal(2, reader.Read());
                // The argument is read first, so ReadString gets 5 as a count of bytes, not
                // characters; five characters would run into the double that follows.
                Assert.Equal("héll", reader.ReadString(reader.ReadUInt16()));
                Assert.Equal(12.25, reader.ReadDouble());
                Assert.True(reader.ReadBoolean());
                Assert.Equal(0xA0B0C0D0, reader.ReadUInt32());
                Assert.Equal(-3, reader.ReadInt16());
                Assert.Equal(-1, reader.Read());
                Assert.Throws<EndOfStreamException>(() => reader.ReadUInt16());
            }
        }

        [Fact]
        public void UIntMarshalersStoreBigEndianAndRejectOtherTypes()
        {
            var marshaler = new BigEndianUInt32Marshaler();
            var native = marshaler.MarshalManagedToNative(0x80345678u);
            try
            {
                var raw = new byte[4];
                Marshal.Copy(native, raw, 0, 4);
                Assert.Equal(new byte[] { 0x80, 0x34, 0x56, 0x78 }, raw);
                Assert.Equal(0x80345678u, marshaler.MarshalNativeToManaged(native));
            }
            finally
            {
                marshaler.CleanUpNativeData(native);
            }
            // A boxed int is not a uint, so it is refused even though 5 would fit.
            Assert.Throws<ArgumentException>(() => marshaler.MarshalManagedToNative(5));

            var marshaler24 = new BigEndianUInt24Marshaler();
            native = marshaler24.MarshalManagedToNative(UInt24.FromUInt32(0x123456));
            try
            {
                var raw = new byte[3];
                Marshal.Copy(native, raw, 0, 3);
                Assert.Equal(new byte[] { 0x12, 0x34, 0x56 }, raw);
                Assert.Equal(new byte[] { 0x12, 0x34, 0x56 }, ((UInt24) marshaler24.MarshalNativeToManaged(native)).Bytes);
            }
            finally
            {
                marshaler24.CleanUpNativeData(native);
            }
            Assert.Throws<ArgumentException>(() => marshaler24.MarshalManagedToNative(0x123456u));
        }

        [Fact]
        public void ObjectMarshalersPassTheObjectThroughAHandle()
        {
            var target = new object();
            var marshaler = IntPtrToObjectMarshaler.GetInstance(null);
            var handle = marshaler.MarshalManagedToNative(target);
            Assert.Same(target, marshaler.MarshalNativeToManaged(handle));
            marshaler.CleanUpNativeData(handle);

            var toPointer = ObjectToIntPtrMarshaler.GetInstance(null);
            var pointer = toPointer.MarshalManagedToNative(target);
            Assert.Same(target, toPointer.MarshalNativeToManaged(pointer));
            // FromIntPtr accepting the pointer shows it is a GCHandle, which the test frees
            // directly.
            GCHandle.FromIntPtr(pointer).Free();
        }
    }
}
