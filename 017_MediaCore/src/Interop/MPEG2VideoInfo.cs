/*
 * Managed layout of an MPEG-2 video format block, adding profile, level and flags fields.
 */
namespace MediaCore.Interop
{
	using DirectShowLib;

	public struct MPEG2VideoInfo 
	{
		public VideoInfoHeader2 hdr;
		public int dwStartTimeCode;
		public int cbSequenceHeader;
		public int dwProfile;
		public int dwLevel;
		public int dwFlags;
		public int bSequenceHeader;
	};
}
