/*
 * Custom interop marshaler between System.UInt32 and a 4-byte big-endian integer held in unmanaged
 * memory. The memory is allocated with AllocHGlobal in MarshalManagedToNative and released by
 * CleanUpNativeData.
 */
using System;
using System.Runtime.InteropServices;

namespace SolbeVex.Common.Marshalling
{
    /// <summary>
    /// Converts a System.UInt32 CLR object to a 4-byte native BigEndian integer. Can read/write only the single object.
    /// </summary>
    public class BigEndianUInt32Marshaler : ICustomMarshaler
    {
        /// <summary>
        /// Puts the byte at offset 0 in the top eight bits and the byte at offset 3 in the lowest,
        /// so native bytes 12 34 56 78 (hex) give 0x12345678.
        /// </summary>
        public object MarshalNativeToManaged(IntPtr pNativeData)
        {
            return (UInt32) (Marshal.ReadByte(pNativeData) << 24)
                   + (UInt32) (Marshal.ReadByte(pNativeData, 1) << 16)
                   + (UInt32) (Marshal.ReadByte(pNativeData, 2) << 8)
                   + Marshal.ReadByte(pNativeData, 3);
        }

        /// <summary>
        /// Throws ArgumentException for any object that is not a boxed UInt32, before anything is
        /// allocated.
        /// </summary>
        public IntPtr MarshalManagedToNative(object ManagedObj)
        {
            // not optimal, but easy way
            if (!(ManagedObj is UInt32))
            {
                throw new ArgumentException("Specified object is not an UInt32", "ManagedObj");
            }

            UInt32 intValue = (UInt32) ManagedObj;
            var buffer = Marshal.AllocHGlobal(GetNativeDataSize());
            if (buffer == IntPtr.Zero)
            {
                throw new Exception("Unable to allocate memory to marshal Int32");
            }

            // Writes the most significant byte first: 0x12345678 becomes 12 34 56 78 at offsets 0
            // to 3, the exact inverse of MarshalNativeToManaged.
            Marshal.WriteByte(buffer, (byte) (intValue >> 24));
            Marshal.WriteByte(buffer, 1, (byte) (intValue >> 16));
            Marshal.WriteByte(buffer, 2, (byte) (intValue >> 8));
            Marshal.WriteByte(buffer, 3, (byte) intValue);

            return buffer;
        }

        public void CleanUpNativeData(IntPtr pNativeData)
        {
            Marshal.FreeHGlobal(pNativeData);
        }

        public void CleanUpManagedData(object ManagedObj)
        {
            // not necessary for System.UInt32
        }

        /// <summary>
        /// Four bytes, matching the allocation made in MarshalManagedToNative.
        /// </summary>
        public int GetNativeDataSize()
        {
            return 4;
        }
    }
}
