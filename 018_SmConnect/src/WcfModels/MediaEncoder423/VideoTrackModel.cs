/*
 * Describes one video track as a TrackModel subclass carrying frame rate, size, aspect ratio and
 * key-frame interval. It adds value equality, a hash over its integer fields and a display string.
 */
using System.Runtime.Serialization;

namespace SmConnect.WcfModels.MediaEncoder423
{
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/SolbeVex.MediaEncoder.Models.Video")]
	public class VideoTrackModel : TrackModel
	{
		[DataMember(Name = "_x003C_FrameRate_x003E_k__BackingField")]
		public double FrameRate { get; set; }

		[DataMember(Name = "_x003C_Width_x003E_k__BackingField")]
		public int Width { get; set; }

		[DataMember(Name = "_x003C_Height_x003E_k__BackingField")]
		public int Height { get; set; }

		[DataMember(Name = "_x003C_AspectRatio_x003E_k__BackingField")]
		public double AspectRatio { get; set; }

		[DataMember(Name = "_x003C_KeyFrameInterval_x003E_k__BackingField")]
		public int KeyFrameInterval { get; set; }

		public override bool Equals(object obj)
		{
			var other = obj as VideoTrackModel;

			if (other == null)
			{
				return false;
			}

			// Adds the five video fields to the four inherited ones. FrameRate and AspectRatio are
			// doubles compared exactly, so 29.97 and a rate computed as 30000/1001 do not match.
			return 
				this.DeviceName == other.DeviceName &&
				this.TrackNumber == other.TrackNumber &&
				this.Codec == other.Codec &&
				this.Bitrate == other.Bitrate &&
				this.FrameRate == other.FrameRate &&
				this.Width == other.Width &&
				this.Height == other.Height &&
				this.AspectRatio == other.AspectRatio &&
				this.KeyFrameInterval == other.KeyFrameInterval;
		}

		public static bool operator ==(VideoTrackModel x, VideoTrackModel y)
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

		public static bool operator !=(VideoTrackModel x, VideoTrackModel y)
		{
			return !(x == y);
		}

		public override int GetHashCode()
		{
			// Only Width, Height and KeyFrameInterval feed the hash, and Equals checks all three,
			// so equal tracks always get equal hashes. Example: 1280, 720 and 60 give
			// ((17*31+1280)*31+720)*31+60 = 1758907. The unchecked block makes larger values wrap
			// around instead of throwing in a checked build.
			unchecked
			{
				int hash = 17;
				hash = hash * 31 + Width;
				hash = hash * 31 + Height;
				hash = hash * 31 + KeyFrameInterval;
				return hash;
			}
		}

		public override string ToString()
		{
			// Example: 1280, 720 and 29.97 give "1280 X 720  29.97fps". The rate always shows two
			// decimals, formatted in the current culture.
			return string.Format("{0} X {1}  {2}fps", this.Width, this.Height, this.FrameRate.ToString("F2"));
		}
	}
}
