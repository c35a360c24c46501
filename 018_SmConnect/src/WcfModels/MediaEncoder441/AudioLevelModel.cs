/*
 * Carries ten settings in a data contract sent to and from the encoder service: on/off flags with
 * power levels for three audio conditions, an alert timeout, and three injection parameters.
 * Equality is by value over all ten. The static operators handle reference identity and nulls
 * before they call Equals, so == and Equals give the same answer for non-null instances.
 */
using System;
using System.Runtime.Serialization;

namespace SmConnect.WcfModels.MediaEncoder441
{
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/SolbeVex.MediaEncoder.Models.Audio")]
	public class AudioLevelModel
	{
		/// <summary>
		/// The wire name comes from the Name argument, not from the property name. Changing this
		/// string breaks binding with the service, and the value is then left at its default after
		/// deserialization.
		/// </summary>
		[DataMember(Name = "_x003C_DeadairEnable_x003E_k__BackingField")]
		public bool DeadairEnable { get; set; }

		[DataMember(Name = "_x003C_DeadairPower_x003E_k__BackingField")]
		public double DeadairPower { get; set; }

		[DataMember(Name = "_x003C_LowlevelEnable_x003E_k__BackingField")]
		public bool LowlevelEnable { get; set; }

		[DataMember(Name = "_x003C_LowlevelPower_x003E_k__BackingField")]
		public double LowlevelPower { get; set; }

		[DataMember(Name = "_x003C_ClippingEnable_x003E_k__BackingField")]
		public bool ClippingEnable { get; set; }

		[DataMember(Name = "_x003C_ClippingPower_x003E_k__BackingField")]
		public double ClippingPower { get; set; }

		[DataMember(Name = "_x003C_AlertTimeout_x003E_k__BackingField")]
		public int AlertTimeout { get; set; }

		[DataMember(Name = "_x003C_InjectionEnable_x003E_k__BackingField")]
		public bool InjectionEnable { get; set; }

		[DataMember(Name = "_x003C_InjectionSamplesPerPacket_x003E_k__BackingField")]
		public int InjectionSamplesPerPacket { get; set; }

		[DataMember(Name = "_x003C_InjectionPacketMS_x003E_k__BackingField")]
		public int InjectionPacketMS { get; set; }

		public override bool Equals(object obj)
		{
			var other = obj as AudioLevelModel;

			if (other == null)
			{
				return false;
			}

			// Every field must match exactly, including the three doubles, where a tiny rounding
			// difference already breaks equality. A NaN in any power field makes an instance
			// unequal to itself under Equals.
			return 
				this.DeadairEnable == other.DeadairEnable &&
				this.DeadairPower == other.DeadairPower &&
				this.LowlevelEnable == other.LowlevelEnable &&
				this.LowlevelPower == other.LowlevelPower &&
				this.ClippingEnable == other.ClippingEnable &&
				this.ClippingPower == other.ClippingPower &&
				this.AlertTimeout == other.AlertTimeout &&
				this.InjectionEnable == other.InjectionEnable &&
				this.InjectionSamplesPerPacket == other.InjectionSamplesPerPacket &&
				this.InjectionPacketMS == other.InjectionPacketMS;
		}

		public static bool operator ==(AudioLevelModel x, AudioLevelModel y)
		{
			if (ReferenceEquals(x, y))
			{
				return true;
			}

			// The casts to object keep the null check a plain reference test. Comparing the typed
			// parameters with null would invoke this operator again.
			if ((object)x == null || (object)y == null)
			{
				return false;
			}

			return x.Equals(y);
		}

		public static bool operator !=(AudioLevelModel x, AudioLevelModel y)
		{
			return !(x == y);
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}
}
