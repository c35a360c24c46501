using System;
using System.Runtime.InteropServices;

namespace SolbeVex.Common.Marshalling
{
    /// <summary>
    /// Marshaler between System.Object and System.IntPtr. This marshaller is non-static so it can be used for ICustomMarshal attributes marshalling.
    /// Example usage: struct { [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "SolbeVex.Common.Marshalling.ObjectToIntPtrMarshaler")] IntPtr Ptr; }
    /// </summary>
    public class ObjectToIntPtrMarshaler : ICustomMarshaler
    {
        /// <summary>
        /// Same shape as IntPtrToObjectMarshaler; GetInstance ignores the cookie.
        /// </summary>
        private static readonly ObjectToIntPtrMarshaler instance = new ObjectToIntPtrMarshaler();

        public static ICustomMarshaler GetInstance(string cookie)
        {
            return instance;
        }

        /// <summary>
        /// Converts the unmanaged data to managed data.
        /// </summary>
        /// <param name="pNativeData">A pointer to the unmanaged data to be wrapped.</param>
        /// <returns>The object that wraps pNativeData.</returns>
        public object MarshalNativeToManaged(IntPtr pNativeData)
        {
            return GCHandle.FromIntPtr(pNativeData).Target;
        }

        /// <summary>
        /// Converts the specified managed data to unmanaged data.
        /// </summary>
        /// <param name="ManagedObj">The managed object to be converted.</param>
        /// <returns>A pointer to the COM view of the managed object.</returns>
        public IntPtr MarshalManagedToNative(object ManagedObj)
        {
            // CleanUpNativeData here is empty, so each handle allocated in this method stays
            // allocated and keeps its object alive.
            return GCHandle.ToIntPtr(GCHandle.Alloc(ManagedObj));
        }

        /// <summary>
        /// Performs necessary cleanup of the unmanaged data when it is no longer needed.
        /// </summary>
        /// <param name="pNativeData">A pointer to the unmanaged data to be destroyed.</param>
        public void CleanUpNativeData(IntPtr pNativeData)
        {
        }

        /// <summary>
        /// Performs necessary cleanup of the managed data when it is no longer needed.
        /// </summary>
        /// <param name="ManagedObj">A reference to the managed object to be destroyed.</param>
        public void CleanUpManagedData(object ManagedObj)
        {
        }

        /// <summary>
        /// Returns the size of the native data to be marshaled.
        /// </summary>
        /// <returns>The size, in bytes, of the native data.</returns>
        public int GetNativeDataSize()
        {
            // The native value is one pointer-sized handle, so its size is 4 bytes in a 32-bit
            // process and 8 in a 64-bit one.
            return IntPtr.Size;
        }
    }
}
