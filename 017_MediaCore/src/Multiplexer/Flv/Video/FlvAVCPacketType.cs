/*
 * Values of the AVC packet-type byte: decoder configuration, NAL units or end of sequence.
 */
namespace MediaCore.Multiplexer.Flv.Video
{
	public enum FlvAVCPacketType
	{
		AVCSequenceHeader = 0,
		AVCNALU = 1,
		AVCSequenceFooter = 2,
	}
}
