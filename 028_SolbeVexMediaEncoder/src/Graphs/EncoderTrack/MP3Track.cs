/*
 * Supplies the MP3 encoder stage for an audio track: the filter is created and added to the graph,
 * then configured from the track settings.
 */
using MediaCore.Filters.Custom;
using SolbeVex.MediaEncoder.Config.Provisioning;
using Filter=MediaCore.Filters.Custom.Mp3EncoderFilter;

namespace SolbeVex.MediaEncoder.Graphs.EncoderTrack
{
	/// <summary>
	/// Class for MP3 track presentation
	/// </summary>
	public class MP3Track : AudioTrackBase
	{
		protected override void InitializeEncoder()
		{
			encoderFilter = new Filter();
			AddFilter(encoderFilter, "Audio Encoder");

			var encoder = encoderFilter as IMp3Encoder;
			// Bitrate, channel count and sample rate are passed straight from the track
			// configuration, without conversion.
			encoder.SetConfig(new EncoderConfig
			                  {
			                  	BitRate = Config.Bitrate,
			                  	Channels = Config.Channels,
			                  	SampleRate = Config.Sampling
			                  });
		}
	}
}
