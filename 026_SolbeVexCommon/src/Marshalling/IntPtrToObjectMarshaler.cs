using System;
using System.Runtime.InteropServices;

namespace SolbeVex.Common.Marshalling
{
    /// <summary>
    /// Marshaler between System.IntPtr and System.Object. This marshaller is non-static so it can be used for ICustomMarshal attributes marshalling.
    /// Example usage: struct { [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "SolbeVex.Common.Marshalling.IntPtrToObjectMarshaler")] object Ptr; }
    /// </summary>
    public class IntPtrToObjectMarshaler : ICustomMarshaler
    {
        /// <summary>
        /// The runtime obtains the marshaler through GetInstance and ignores the cookie, so one
        /// stateless instance is shared by every caller.
        /// </summary>
        private static readonly IntPtrToObjectMarshaler instance = new IntPtrToObjectMarshaler();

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
            // The native value is a GCHandle pointer, not an object's memory, so it must come from
            // GCHandle.ToIntPtr.
            return GCHandle.FromIntPtr(pNativeData).Target;
        }

        /// <summary>
        /// Converts the specified managed data to unmanaged data.
        /// </summary>
        /// <param name="ManagedObj">The managed object to be converted.</param>
        /// <returns>A pointer to the COM view of the managed object.</returns>
        public IntPtr MarshalManagedToNative(object ManagedObj)
        {
            // Allocates a normal, unpinned handle; native code may hold the pointer but cannot
            // read the object through it.
            return GCHandle.ToIntPtr(GCHandle.Alloc(ManagedObj));
        }

        /// <summary>
        /// Performs necessary cleanup of the unmanaged data when it is no longer needed.
        /// </summary>
        /// <param name="pNativeData">A pointer to the unmanaged data to be destroyed.</param>
        public void CleanUpNativeData(IntPtr pNativeData)
        {
            // Frees the handle made in MarshalManagedToNative. After this, the pointer must not be
            // passed back to MarshalNativeToManaged.
            GCHandle.FromIntPtr(pNativeData).Free();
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
            return IntPtr.Size;
        }
    }
}
