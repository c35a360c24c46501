/*
 * Declares a volume-envelope struct and two ComImport interfaces for an audio mixer and its pins,
 * all IUnknown-based with PreserveSig so failures return as HRESULT ints.
 */
using System;
using System.Security;
using DirectShowLib;
using DirectShowLib.DES;
using System.Runtime.InteropServices;

namespace MediaCore.Filters.SystemFilters
{
	#region Structure
	/// <summary>
	/// With no StructLayout the fields stay in declaration order; the bool marshals as a four-byte
	/// Win32 BOOL by default, and TimeSpan as one 64-bit tick count.
	/// </summary>
	public struct DEXTER_AUDIO_VOLUMEENVELOPE
	{
		public TimeSpan rtEnd;
		public double dLevel;
		public bool bMethod;
	}
	#endregion
	
    /// <summary>
    /// SuppressUnmanagedCodeSecurity skips the runtime's unmanaged-code permission stack walk on
    /// each call into this interface.
    /// </summary>
    [ComImport,
           Guid("2A054190-C1D8-11D2-9EF7-006008039E37"),
           InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
           SuppressUnmanagedCodeSecurity]
    public interface IAudMixer 
    {   [PreserveSig]
		int put_InputPins(int unknown);

        /// <summary>
        /// The caller passes an allocated AMMediaType; LPStruct sends a pointer to it and [Out]
        /// copies the native result back into that same object.
        /// </summary>
        [PreserveSig]
		int get_MediaType( [Out, MarshalAs(UnmanagedType.LPStruct)] AMMediaType mediaType);
        
		[PreserveSig]
		int put_MediaType( AMMediaType mediaType);

		[PreserveSig]
		int ConvertTimeFormat( out long value, DsGuid unknown1, long inValue, DsGuid unknown2);

		[PreserveSig]
		int NextPin(out IPin pin);

		[PreserveSig]
		int set_OutputBuffering( int unknown1, int unknown2);

		[PreserveSig]
		int get_OutputBuffering(out int unknown1, out int unknown2);

		[PreserveSig]
		int InvalidatePinTimings();
	}
	
    [ComImport,
           Guid("99B8E8C0-CCF1-11D2-9EF9-006008039E37"),
           InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
           SuppressUnmanagedCodeSecurity]
    public interface IAudMixerPin
	{	[PreserveSig]
		int get_VolumeEnvelope( out DEXTER_AUDIO_VOLUMEENVELOPE envelope, out int unknown);
		
		[PreserveSig]
		int put_VolumeEnvelope( DEXTER_AUDIO_VOLUMEENVELOPE envelope, int unknown);
		
		[PreserveSig]
		int ClearVolumeEnvelopeTable();

		[PreserveSig]
		int InvalidateAll();
		
		[PreserveSig]
		int ValidateRange( TimeSpan startTime, TimeSpan endTime);
		
		[PreserveSig]
		int put_PropertySetter( IPropertySetter propertySetter);
		
		[PreserveSig]
		int SetEnvelopeRange( TimeSpan startTime, TimeSpan endTime);
		
		[PreserveSig]
		int put_UserID( int userId);
		
		[PreserveSig]
		int get_UserID(out int userId);
		
		[PreserveSig]
		int OverrideVolumeLevel( double volumeLevel);
	}
}
