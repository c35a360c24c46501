namespace MediaCore.Interop
{
	using System;
	using System.Runtime.InteropServices;

	public static class Platform
	{
		/// <summary>
		/// PreserveSig=false turns a failing HRESULT into an exception, so there is no return code
		/// to check.
		/// </summary>
		[DllImport("ole32.dll", PreserveSig=false)]
		public static extern void CoRegisterClassObject(
			[In, MarshalAs(UnmanagedType.LPStruct)] Guid rclsid,
			[MarshalAs(UnmanagedType.IUnknown)] object pUnk,
			CLSCTX dwClsContext, REGCLS flags,
			out uint lpdwRegister);
	}

	/// <summary>
	/// Values are bit flags and may be combined, except REGCLS_SINGLEUSE, which is zero.
	/// </summary>
	[Flags]
	public enum REGCLS : uint
	{
		REGCLS_SINGLEUSE = 0,           // class object only generates
										// one instance
		REGCLS_MULTIPLEUSE = 1,         // same class object genereates 
										// multiple inst.
		REGCLS_MULTI_SEPARATE = 2,      // multiple use, but separate 
										// control over each context.
		REGCLS_SUSPENDED = 4,           // register is inactive until use lib
		REGCLS_SURROGATE = 8            // class is surrogate, not real data
	}
}
