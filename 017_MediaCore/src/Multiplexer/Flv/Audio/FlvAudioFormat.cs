/*
 * Pre-shifted bit fields of the FLV audio tag header byte, combined with OR. The format takes the
 * high four bits, the rate bits 2–3, the size bit 1 and the channels bit 0. For example, AAC,
 * 44100 Hz, 16-bit and stereo give 0xA0|0x0C|0x02|0x01 = 0xAF.
 */
namespace MediaCore.Multiplexer.Flv.Audio
{
	public enum FlvAudioChannelCount
	{
		Mono = 0,
		Stereo = 1
	}

	public enum FlvAudioSampleSize : byte
	{
		Size8Bits  = 0,
		Size16Bits = 2,
	}

	public enum FlvAudioSampleRate : byte
	{
		Rate5512Hz  = 0,
		Rate11025Hz = 4,
		Rate22050Hz = 8,
		Rate44100Hz = 12,
	}

	public enum FlvAudioFormat : byte
	{
		LPCM = 0,
		ADPCM = 1 << 4,  // 16
		MP3 = 1 << 5,    // 32
		LPCMLE = 3 << 4, // 48
		Nellymoser_16kMono = 4 << 4, 
		Nellymoser_8kMono = 5 << 4, 
		NellyMoser = 6 << 4,
		AAC = 10 << 4,
		MP3_8k = 14 << 4
	}
}
