/*
 * Represents one streaming mount as a data contract. It holds the mount's identity, its target
 * host and port, its media and audio-level settings, and its live streaming, audio, error and
 * connection state. The constructor supplies empty Media and AudioLevel objects. Equals compares
 * only part of this state and reaches into the nested models through their own value-based ==
 * operators.
 */
using MediaCommon.Audio;
using MediaCommon.Streamer;
using System;
using System.Runtime.Serialization;

namespace SmConnect.WcfModels.MediaEncoder423
{
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/SolbeVex.MediaEncoder.Models.Station")]
	public class MountModel
	{
		/// <summary>
		/// Only instances built in code get these defaults. Deserialized ones take whatever the
		/// message carries, which can leave Media or AudioLevel null.
		/// </summary>
		public MountModel()
		{
			this.Media = new MediaModel();
			this.AudioLevel = new AudioLevelModel();
		}

		[DataMember(Name = "_x003C_Name_x003E_k__BackingField")]
		public string Name { get; set; }

		[DataMember(Name = "_x003C_Description_x003E_k__BackingField")]
		public string Description { get; set; }

		[DataMember(Name = "_x003C_Host_x003E_k__BackingField")]
		public string Host { get; set; }

		/// <summary>
		/// Port is kept as text rather than a number, so nothing here checks its format or range.
		/// </summary>
		[DataMember(Name = "_x003C_Port_x003E_k__BackingField")]
		public string Port { get; set; }

		[DataMember(Name = "_x003C_Media_x003E_k__BackingField")]
		public MediaModel Media { get; set; }

		[DataMember(Name = "_x003C_AudioLevel_x003E_k__BackingField")]
		public AudioLevelModel AudioLevel { get; set; }

		[DataMember(Name = "_x003C_IsStreaming_x003E_k__BackingField")]
		public bool IsStreaming { get; set; }

		[DataMember(Name = "_x003C_AudioStatus_x003E_k__BackingField")]
		public AudioLevelStatus AudioStatus { get; set; }

		[DataMember(Name = "_x003C_ErrorOccured_x003E_k__BackingField")]
		public bool ErrorOccured { get; set; }

		[DataMember(Name = "_x003C_ConnectionStatus_x003E_k__BackingField")]
		public ConnectionStatus ConnectionStatus { get; set; }

		public override bool Equals(object obj)
		{
			var other = obj as MountModel;

			if (other == null)
			{
				return false;
			}

			// Host, Port, ErrorOccured and ConnectionStatus are not compared, so two mounts that
			// differ only in these count as equal. Media and AudioLevel go through the nested ==
			// operators, which treat two nulls as equal and a null against a non-null as unequal.
			return 
				this.Name == other.Name &&
				this.Description == other.Description &&
				this.Media == other.Media &&
				this.AudioLevel == other.AudioLevel &&
				this.IsStreaming == other.IsStreaming &&
				this.AudioStatus == other.AudioStatus;
		}

		public static bool operator ==(MountModel x, MountModel y)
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

		public static bool operator !=(MountModel x, MountModel y)
		{
			return !(x == y);
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}
}
