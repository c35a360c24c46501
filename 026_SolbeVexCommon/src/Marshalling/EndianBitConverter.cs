using System;

namespace SolbeVex.Common.Marshalling
{
    /// <summary>
    /// Converts between base types and byte arrays in the byte order of the concrete converter,
    /// whatever the byte order of the machine.
    /// </summary>
    public abstract class EndianBitConverter
    {
        /// <summary>
        /// One shared instance per byte order, built once.
        /// </summary>
        private static readonly BigEndianBitConverter big = new BigEndianBitConverter();
        private static readonly LittleEndianBitConverter little = new LittleEndianBitConverter();

        /// <summary>
        /// Most significant byte first, as in network order.
        /// </summary>
        public static BigEndianBitConverter Big
        {
            get { return big; }
        }

        /// <summary>
        /// Least significant byte first.
        /// </summary>
        public static LittleEndianBitConverter Little
        {
            get { return little; }
        }

        public abstract bool IsLittleEndian();

        public abstract Endianness Endianness { get; }

        #region To values

        public bool ToBoolean(byte[] value, int startIndex)
        {
            CheckByteArgument(value, startIndex, 1);
            return value[startIndex] != 0;
        }

        public short ToInt16(byte[] value, int startIndex)
        {
            // FromBytes returns a long; the unchecked cast keeps its low bytes, so FF FF reads as
            // -1 here and as 65535 in ToUInt16.
            return unchecked((short) CheckedFromBytes(value, startIndex, 2));
        }

        public ushort ToUInt16(byte[] value, int startIndex)
        {
            return unchecked((ushort) CheckedFromBytes(value, startIndex, 2));
        }

        public int ToInt32(byte[] value, int startIndex)
        {
            return unchecked((int) CheckedFromBytes(value, startIndex, 4));
        }

        public uint ToUInt32(byte[] value, int startIndex)
        {
            return unchecked((uint) CheckedFromBytes(value, startIndex, 4));
        }

        public long ToInt64(byte[] value, int startIndex)
        {
            return CheckedFromBytes(value, startIndex, 8);
        }

        public double ToDouble(byte[] value, int startIndex)
        {
            // Reinterprets the 8 bytes as the double's IEEE 754 bits; there is no numeric
            // conversion.
            return BitConverter.Int64BitsToDouble(ToInt64(value, startIndex));
        }

        #endregion

        #region To bytes

        public byte[] GetBytes(bool value)
        {
            // true is always written as 1, while ToBoolean reads any nonzero byte as true.
            return new[] { value ? (byte) 1 : (byte) 0 };
        }

        public byte[] GetBytes(short value)
        {
            return GetBytes(value, 2);
        }

        public byte[] GetBytes(ushort value)
        {
            return GetBytes(value, 2);
        }

        public byte[] GetBytes(int value)
        {
            return GetBytes(value, 4);
        }

        public byte[] GetBytes(uint value)
        {
            return GetBytes(value, 4);
        }

        public byte[] GetBytes(long value)
        {
            return GetBytes(value, 8);
        }

        public byte[] GetBytes(double value)
        {
            return GetBytes(BitConverter.DoubleToInt64Bits(value), 8);
        }

        #endregion

        #region Implementation details

        protected abstract void CopyBytesImpl(long value, int bytes, byte[] buffer, int index);

        protected abstract long FromBytes(byte[] buffer, int startIndex, int bytesToConvert);

        private byte[] GetBytes(long value, int bytes)
        {
            // A fresh array each call, exactly bytes long, so callers may keep or change it.
            var buffer = new byte[bytes];
            CopyBytesImpl(value, bytes, buffer, 0);
            return buffer;
        }

        private long CheckedFromBytes(byte[] value, int startIndex, int bytesToConvert)
        {
            CheckByteArgument(value, startIndex, bytesToConvert);
            return FromBytes(value, startIndex, bytesToConvert);
        }

        private static void CheckByteArgument(byte[] value, int startIndex, int bytesRequired)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            // Written as a subtraction so startIndex + bytesRequired cannot overflow; e.g. Length
            // 8 and 4 bytes allow startIndex 0 to 4, and Length 3 allows none.
            if (startIndex < 0 || startIndex > value.Length - bytesRequired)
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }
        }

        #endregion
    }
}
