/*
 * Values of the AAC packet-type byte: sequence header or raw frames.
 */
namespace MediaCore.Multiplexer.Flv.Audio
{
	public enum FlvAACPacketType
	{
		AACSequenceHeader = 0,
		AACRaw = 1
	}
}
