/*
 * Carries the volume normalization settings as XML elements: current gain, level tolerance, bucket
 * count and interval, gain step and gain adjust interval. Validate only records success in
 * IsValid. Equality covers the bucket and gain-adjust settings through Equals and the == and !=
 * operators.
 */
using System;
using System.Xml.Serialization;

namespace SolbeVex.MediaEncoder.Config.Local.Audio
{
    [Serializable()]
    public class VolumeNormalizationLocalConfig
    {
        [XmlElement()]
        public double CurrentGain { get; set; }

        [XmlElement()]
        public double LevelTolerance { get; set; }

        [XmlElement()]
        public Int32 BucketCount { get; set; }

        [XmlElement()]
        public Int32 BucketIntervalSec { get; set; }

        [XmlElement()]
        public double GainAdjustStep { get; set; }

        [XmlElement()]
        public Int32 GainAdjustIntervalSec { get; set; }

        /// <summary>
        /// Reads false on a new instance until Validate has run, since it only reflects the stored
        /// isValid field. Because it is get-only, XmlSerializer does not write it.
        /// </summary>
        public bool IsValid
        {
            get { return isValid; }
        }
        private bool isValid;

        public bool Validate()
        {
            isValid = true;
            return isValid;
        }

        //Overriden System.Object methods to ensure correct working of the == operator
        public override Boolean Equals(Object obj)
        {
            //Return false in the case of invalid cast
            if (obj == null)
                return false;

            VolumeNormalizationLocalConfig objVolumeNormalizationConfig = obj as VolumeNormalizationLocalConfig;

            if ((Object)objVolumeNormalizationConfig == null)
                return false;

            // CurrentGain and LevelTolerance take no part here, so two configs that differ only in
            // those compare equal. The double values are compared exactly.
            return this.BucketCount == objVolumeNormalizationConfig.BucketCount &&
                   this.BucketIntervalSec == objVolumeNormalizationConfig.BucketIntervalSec &&
                   this.GainAdjustStep == objVolumeNormalizationConfig.GainAdjustStep &&
                   this.GainAdjustIntervalSec == objVolumeNormalizationConfig.GainAdjustIntervalSec;
        }

        public static bool operator ==(VolumeNormalizationLocalConfig x, VolumeNormalizationLocalConfig y)
        {
            // Return true if the fields match:
            if (object.ReferenceEquals(x, y)) return true;
            if (((object)x == null || (object)y == null)) return false;
            else return x.Equals(y);
        }

        public static bool operator !=(VolumeNormalizationLocalConfig x, VolumeNormalizationLocalConfig y)
        {
            return !(x == y);
        }

        public override Int32 GetHashCode()
        {
            // The class derives directly from Object, so this returns Object's default hash.
            return base.GetHashCode();
        }
    }

}
