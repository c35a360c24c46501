/*
 * Managed layout of an MPEG-1 video format block headed by VideoInfoHeader.
 */
namespace MediaCore.Interop
{
	using DirectShowLib;

	public struct MPEG1VideoInfo 
	{
		public VideoInfoHeader hdr;
		public int dwStartTimeCode;
		public int cbSequenceHeader;
		public byte bSequenceHeader;
	};
}
