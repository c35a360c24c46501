/*
 * Custom interop marshaler that moves a UInt24 value to and from a 3-byte block of unmanaged
 * memory. MarshalManagedToNative allocates that block with AllocHGlobal, and CleanUpNativeData
 * releases it with FreeHGlobal.
 */
using System;
using System.Runtime.InteropServices;

namespace SolbeVex.Common.Marshalling
{
    /// <summary>
    /// Marshaler between a UInt24 CLR object and a 3-byte native BigEndian integer(uint24). Can read/write only the single object.
    /// Example usage: struct { [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "SolbeVex.Common.Marshalling.BigEndianUInt24Marshaler")] UInt24 Value; }
    /// </summary>
    public class BigEndianUInt24Marshaler : ICustomMarshaler
    {
        /// <summary>
        /// Reads the bytes at native offsets 2, 1 and 0, in that order, and passes them to the
        /// UInt24 constructor in that argument order.
        /// </summary>
        public object MarshalNativeToManaged(IntPtr pNativeData)
        {
            return new UInt24((byte) Marshal.ReadByte(pNativeData, 2), (byte) Marshal.ReadByte(pNativeData, 1),
                (byte) Marshal.ReadByte(pNativeData, 0));
        }

        /// <summary>
        /// Throws ArgumentException for anything that is not a boxed UInt24, before any native
        /// memory is allocated.
        /// </summary>
        public IntPtr MarshalManagedToNative(object ManagedObj)
        {
            if (!(ManagedObj is UInt24))
            {
                throw new ArgumentException("Specified object is not an Int32", "ManagedObj");
            }

            UInt24 intValue = (UInt24) ManagedObj;
            var buffer = Marshal.AllocHGlobal(GetNativeDataSize());
            if (buffer == IntPtr.Zero)
            {
                throw new Exception("Unable to allocate memory to marshal UInt24");
            }

            // Byte i of the value's Bytes array is written at native offset i. The read path hands
            // these offsets to the constructor in reverse order.
            var bytes = intValue.Bytes;
            Marshal.WriteByte(buffer, 2, bytes[2]);
            Marshal.WriteByte(buffer, 1, bytes[1]);
            Marshal.WriteByte(buffer, 0,  bytes[0]);
            return buffer;
        }

        public void CleanUpNativeData(IntPtr pNativeData)
        {
            Marshal.FreeHGlobal(pNativeData);
        }

        public void CleanUpManagedData(object ManagedObj)
        {
        }

        /// <summary>
        /// Three bytes, which is also the size allocated for each marshaled value.
        /// </summary>
        public int GetNativeDataSize()
        {
            return 3;
        }
    }
}
