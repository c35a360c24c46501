using MediaCore.Filters.On2;
using SolbeVex.MediaEncoder.Config.Provisioning;
using Filter=MediaCore.Filters.On2.FlvEncVP6;

namespace SolbeVex.MediaEncoder.Graphs.EncoderTrack
{
	/// <summary>
	/// Class for Flash VP6 track presentation
	/// </summary>
	public class VP6Track : VideoTrackBase
	{
		protected override void InitializeEncoder()
		{
			encoderFilter = new Filter();
			AddFilter(encoderFilter, "Video Encoder");

			#region Configurations

				var video = encoderFilter as IVP62Flash8E3;

				// Profile
				ProfileType profile = (Config.Codec == "VP6E") ? ProfileType.ProfileVP6E : ProfileType.ProfileVP6S;
				video.set_Profile(profile);

				// Mode
				// Mode can only be product quality as the speed values in our application
				// VBR can be ignored as we'll always use CBR
				ModeType mode = ModeType.ProductQuality;
				video.set_Mode((int)mode);

				// Bitrate is in bits per second and the encoder takes kbps, so integer division
				// drops the remainder; 128500 becomes 128.
				int kbps = Config.Bitrate / 1000;

				// Bitrate
				// Set the default bitrate and target at the same time
				const int bitrateCategory = 1;
				video.set_Default(bitrateCategory, kbps);

				// Interval
				int interval = Config.KeyFrameInterval;

				// An interval of zero keeps automatic key frames; any other value switches them
				// off and fixes the interval.
				if (interval != 0)
				{
					video.set_AutoKeyFrameEnabled(0);
					// Converts the interval into the value passed to set_KeyFrameInterval; an
					// interval of 2 at 25 fps gives 1000*2/25 = 80.
					int fr = (int) (1000d*interval/frameRateValue);
					video.set_KeyFrameInterval(fr);
				}

				video.set_TargetBitRate(kbps);

				#endregion
		}
	}
}
