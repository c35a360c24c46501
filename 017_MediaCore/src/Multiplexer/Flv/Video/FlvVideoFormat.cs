/*
 * Parts of the FLV video tag byte: the frame type is pre-shifted into the high four bits and the
 * codec id fills the low four. KeyFrame|AVC gives 0x17.
 */
namespace MediaCore.Multiplexer.Flv.Video
{
	public enum FlvVideoFrameType : byte
	{
		KeyFrame = 1 << 4,
		InterFrame = 2 << 4,
		Disposable = 3 << 4,
		GeneratedKeyframe = 4 << 4,
		CommandFrame = 5 << 4
	}

	public enum FlvVideoFormat : byte
	{
		JPEG = 1,
		H263 = 2,
		ScreenVideo = 3,
		VP6 = 4,
		VP6_alpha = 5,
		ScreenVideo2 = 6,
		AVC = 7
	}
}
