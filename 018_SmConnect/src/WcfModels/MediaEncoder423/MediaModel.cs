/*
 * Groups a mount's format, cue-point type and track list into one serializable contract, with
 * equality defined over those three members.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolbeVex.Common.Collections;

namespace SmConnect.WcfModels.MediaEncoder423
{
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/SolbeVex.MediaEncoder.Models.Station")]
	public class MediaModel
	{
		/// <summary>
		/// DataContractSerializer does not run this constructor. Only instances built in code are
		/// sure to get an empty, non-null Tracks list, and a deserialized one whose message lacks
		/// Tracks holds null.
		/// </summary>
		public MediaModel()
		{
			this.Tracks = new List<TrackModel>();
		}

		[DataMember(Name = "_x003C_Format_x003E_k__BackingField")]
		public string Format { get; set; }

		[DataMember(Name = "_x003C_CuePointType_x003E_k__BackingField")]
		public string CuePointType { get; set; }

		/// <summary>
		/// The list is typed as the base TrackModel, so audio and video tracks can sit in the same
		/// list.
		/// </summary>
		[DataMember(Name = "_x003C_Tracks_x003E_k__BackingField")]
		public List<TrackModel> Tracks { get; set; }

		public override bool Equals(object obj)
		{
			var other = obj as MediaModel;

			if (other == null)
			{
				return false;
			}

			return this.Format == other.Format &&
				this.CuePointType == other.CuePointType &&
				Collection.Equals(this.Tracks, other.Tracks);
		}

		public static bool operator ==(MediaModel x, MediaModel y)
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

		public static bool operator !=(MediaModel x, MediaModel y)
		{
			return !(x == y);
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}
}
