/*
 * Declares the COM attribute interface for a single playlist item. Names are read by index, after
 * taking the count, while values are read and edited by name. Each method returns its HRESULT as
 * an int.
 */
namespace MediaCore.Interop
{
	using System;
	using System.Runtime.InteropServices;
	using System.Runtime.CompilerServices;

	[Guid("CD5FA8F1-A7CF-4938-B22D-A29C46046BCC")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IWMXListItem
	{
		/// <summary>
		/// IWMXList repeats these slots in this exact order, so any change here must be made there
		/// too.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig)]
		int GetAttributeCount(out uint count);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int GetAttributeName(uint index, [MarshalAs(UnmanagedType.BStr)] out string attributeName);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int GetAttribute(string attributeName, [MarshalAs(UnmanagedType.BStr)] out string value);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int	SetAttribute(string attributeName, string value);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int	AddAttribute(string attributeName, string value);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int RemoveAttribute(string attributeName);
	}
}
