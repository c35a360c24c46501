/*
 * Tag-type byte values that open each FLV tag: audio, video or metadata.
 */
namespace MediaCore.Multiplexer.Flv.Base
{
	public enum FlvTagType : byte
	{
		None = 0,
		Audio = 8,
		Video = 9,
		Meta = 18,
		MetaCached = 68
	}
}
