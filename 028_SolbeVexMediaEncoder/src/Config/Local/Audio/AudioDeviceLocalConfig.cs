/*
 * Holds one audio capture device's format, bit depth, sampling and channel count for the local XML
 * configuration that XmlSerializer reads and writes. Each value has an XmlIgnore'd Specified flag
 * that its setter raises, so only values that have been assigned are written. Equals, with the ==
 * and != operators, compares Id, these four values and Properties.
 */
using System;
using System.Xml.Serialization;
using System.Xml;

namespace SolbeVex.MediaEncoder.Config.Local.Audio
{
    [Serializable()]
    public class AudioDeviceLocalConfig : CaptureDeviceLocalConfig
    {
        /// <summary>
        /// XmlSerializer writes Format only while this flag is true, and sets it when it reads the
        /// element. On a new instance the flag is false, so Format is left out.
        /// </summary>
        [XmlIgnore]
        public bool FormatSpecified { get; set; }

        private String format;
        [XmlElement()]
        public String Format
        {
            get
            {
                return format;
            }
            set
            {
                format = value;
                FormatSpecified = true;
            }
        }

        [XmlIgnore]
        public bool BitsSpecified { get; set; }

        private Int32 bits;
        [XmlElement()]
        public Int32 Bits
        {
            get
            {
                return bits;
            }
            set
            {
                bits = value;
                // Assigning 0 still marks Bits for output, because the flag follows the assignment
                // and not the value; Sampling and Channels behave the same way.
                BitsSpecified = true;
            }
        }

        [XmlIgnore]
        public bool SamplingSpecified { get; set; }

        private Int32 sampling;
        [XmlElement()]
        public Int32 Sampling
        {
            get
            {
                return sampling;
            }
            set
            {
                sampling = value;
                SamplingSpecified = true;
            }
        }

        [XmlIgnore]
        public bool ChannelsSpecified { get; set; }

        private Int32 channels;
        [XmlElement()]
        public Int32 Channels
        {
            get
            {
                return channels;
            }
            set
            {
                channels = value;
                ChannelsSpecified = true;
            }
        }

        /// <summary>
        /// Checks is configuration valid and sets IsValid flag accordingly
        /// </summary>
        public override Boolean Validate()
        {
            // No field is checked here: the inherited isValid flag is set to true for every audio
            // device.
            isValid = true;
            return isValid;
        }

        //Overriden System.Object methods to ensure correct working of the == operator
        public override Boolean Equals(Object obj)
        {
            //Return false in the case of invalid cast
            if (obj == null)
                return false;

            AudioDeviceLocalConfig objAudioConfig = obj as AudioDeviceLocalConfig;

            if ((Object)objAudioConfig == null)
                return false;

            // The Specified flags are not compared, so a device whose Bits was never set equals
            // one whose Bits was assigned 0.
            return this.Id == objAudioConfig.Id &&
                   this.Format == objAudioConfig.Format &&
                   this.Bits == objAudioConfig.Bits &&
                   this.Sampling == objAudioConfig.Sampling &&
                   this.Channels == objAudioConfig.Channels &&
                   this.Properties == objAudioConfig.Properties;
        }

        public static bool operator ==(AudioDeviceLocalConfig x, AudioDeviceLocalConfig y)
        {
            // Return true if the fields match:
            if (Object.ReferenceEquals(x, y)) return true;
            // ReferenceEquals has already returned true when both sides are null, so one null side
            // here means the two are unequal; the casts to object keep this test from calling this
            // operator recursively.
            if (((object)x == null || (object)y == null)) return false;
            else return x.Equals(y);
        }

        public static bool operator !=(AudioDeviceLocalConfig x, AudioDeviceLocalConfig y)
        {
            return !(x == y);
        }

        public override Int32 GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
