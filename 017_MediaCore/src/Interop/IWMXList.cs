/*
 * Declares the COM playlist interface that extends IWMXListItem with an ordered, index-addressed
 * list of items that can be created, read, replaced, inserted, removed and saved to a file. Every
 * method uses PreserveSig, so it returns the native HRESULT as an int instead of throwing, and
 * callers must check it. String outputs come back as BSTRs. Item methods hand IWMXListItem
 * interface pointers across in both directions.
 */
namespace MediaCore.Interop
{
	using System;
	using System.Runtime.InteropServices;
	using System.Runtime.CompilerServices;

	[Guid("BB6B9C0D-D1A4-4b24-B44C-D5FA0581B1C8")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IWMXList : IWMXListItem
	{
		/// <summary>
		/// The inherited members are declared again here, in the base interface's order, because
		/// .NET builds this interface's vtable only from its own declarations. Reordering or
		/// dropping them would shift every list method into the wrong slot.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig)]
		new int GetAttributeCount(out uint count);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		new int GetAttributeName(uint index, [MarshalAs(UnmanagedType.BStr)] out string attributeName);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		new int GetAttribute(string attributeName, [MarshalAs(UnmanagedType.BStr)] out string value);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		new int SetAttribute(string attributeName, string value);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		new int AddAttribute(string attributeName, string value);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		new int RemoveAttribute(string attributeName);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int GetItemCount(out uint count);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int GetItem(uint index, [MarshalAs(UnmanagedType.Interface)] out IWMXListItem item);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int SetItem(uint index, [MarshalAs(UnmanagedType.Interface)] IWMXListItem item);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int CreateItem([MarshalAs(UnmanagedType.Interface)] out IWMXListItem item, string type);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int AppendItem([MarshalAs(UnmanagedType.Interface)] IWMXListItem item);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int InsertItem([MarshalAs(UnmanagedType.Interface)] IWMXListItem item, uint index);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int RemoveItem(uint index);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int Save(string filename);

		/// <summary>
		/// VariantBool maps the native VARIANT_BOOL to bool, where -1 means true and 0 means false.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig)]
		int IsUrlList([MarshalAs(UnmanagedType.VariantBool)] out bool isUrlList);
	}
}
