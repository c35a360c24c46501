/*
 * Names the playlist kinds and imports the native wmxlist.dll factory, which returns an editor
 * through its out parameter and a status code.
 */
namespace MediaCore.Interop
{
	using System;
	using System.Runtime.InteropServices;

	public enum WMX_LIST_TYPE
	{
		WMX_LIST_TYPE_NONE,
		WMX_LIST_TYPE_ASX,
		WMX_LIST_TYPE_M3U
	}

	public static class WMXEditor
	{
		[DllImport("wmxlist.dll")]
		public static extern Int32 CreateWMXEditor([MarshalAs(UnmanagedType.Interface)] out IWMXEditor editor);
	}
}
