/*
 * Models a single audio track as a serializable TrackModel subclass that adds sample rate and
 * channel count. It defines equality by value and a readable summary string.
 */
using System;
using System.Runtime.Serialization;

namespace SmConnect.WcfModels.MediaEncoder441
{
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/SolbeVex.MediaEncoder.Models.Audio")]
	public class AudioTrackModel : TrackModel
	{
		[DataMember(Name = "_x003C_Sampling_x003E_k__BackingField")]
		public int Sampling { get; set; }

		[DataMember(Name = "_x003C_Channels_x003E_k__BackingField")]
		public int Channels { get; set; }

		public override bool Equals(object obj)
		{
			var other = obj as AudioTrackModel;

			if (other == null)
			{
				return false;
			}

			// The inherited device, track number, codec and bitrate must match along with sampling
			// and channels. An object of another TrackModel subclass fails the as-cast and is
			// never equal.
			return 
				this.DeviceName == other.DeviceName &&
				this.TrackNumber == other.TrackNumber &&
				this.Codec == other.Codec &&
				this.Bitrate == other.Bitrate &&
				this.Sampling == other.Sampling &&
				this.Channels == other.Channels;
		}

		public static bool operator ==(AudioTrackModel x, AudioTrackModel y)
		{
			if (ReferenceEquals(x, y))
			{
				return true;
			}

			if ((object)x == null || (object)y == null)
			{
				return false;
			}

			return x.Equals(y);
		}

		public static bool operator !=(AudioTrackModel x, AudioTrackModel y)
		{
			return !(x == y);
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		public override string ToString()
		{
			// Sampling is divided by 1000 for display. For example, 44100 with one channel prints
			// "44.1KHz  Mono", and any count other than 1 or 2 prints as "N channels".
			float samplingRate = this.Sampling / 1000.0f;

			string channels;

			switch (this.Channels)
			{
				case 1:
					channels = "Mono";
					break;
				case 2:
					channels = "Stereo";
					break;
				default:
					channels = string.Format("{0} channels", this.Channels);
					break;
			}

			return string.Format("{0}KHz  {1}", samplingRate.ToString("F1"), channels);
		}
	}
}
