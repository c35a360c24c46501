/*
 * Holds one video capture device's format, frame rate and frame size for the local XML
 * configuration that XmlSerializer reads and writes. Each value has an XmlIgnore'd Specified flag
 * that its setter sets, so only values that have been assigned are emitted. Equals, with the ==
 * and != operators, compares Id, these values and Properties.
 */
using System;
using System.Xml.Serialization;

namespace SolbeVex.MediaEncoder.Config.Local.Video
{
    [Serializable()]
    public class VideoDeviceLocalConfig : CaptureDeviceLocalConfig
    {
        /// <summary>
        /// XmlSerializer treats a bool named after a member plus Specified as the switch for
        /// writing that member, and sets it when the element is read. A fresh instance therefore
        /// leaves Format out.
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
        public bool FrameRateSpecified { get; set; }

        /// <summary>
        /// FrameRate is kept as text, so equality compares strings exactly: "30" and "30.0" differ.
        /// </summary>
        private String frameRate;
        [XmlElement()]
        public String FrameRate
        {
            get
            {
                return frameRate;
            }
            set
            {
                frameRate = value;
                FrameRateSpecified = true;
            }
        }

        [XmlIgnore]
        public bool WidthSpecified { get; set; }

        private Int32 width;
        [XmlElement()]
        public Int32 Width
        {
            get
            {
                return width;
            }
            set
            {
                width = value;
                // Setting Width to 0 still marks it for output, since the flag follows the
                // assignment and not the value.
                WidthSpecified = true;
            }
        }

        [XmlIgnore]
        public bool HeightSpecified { get; set; }

        private Int32 height;
        [XmlElement()]
        public Int32 Height
        {
            get
            {
                return height;
            }
            set
            {
                height = value;
                HeightSpecified = true;
            }
        }

        /// <summary>
        /// Checks is configuration valid and sets IsValid flag accordingly
        /// </summary>
        public override Boolean Validate()
        {
            // Every video device passes: isValid is set to true without checking any field.
            isValid = true;
            return isValid;
        }

        //Overriden System.Object methods to ensure correct working of the == operator
        public override Boolean Equals(Object obj)
        {
            //Return false in the case of invalid cast
            if (obj == null)
                return false;

            VideoDeviceLocalConfig objVideoConfig = obj as VideoDeviceLocalConfig;

            if ((Object)objVideoConfig == null)
                return false;

            // The Specified flags are ignored here, so a device whose Height was never assigned
            // equals one whose Height was set to 0.
            return this.Id == objVideoConfig.Id &&
                   this.Format == objVideoConfig.Format &&
                   this.FrameRate == objVideoConfig.FrameRate &&
                   this.Width == objVideoConfig.Width &&
                   this.Height == objVideoConfig.Height &&
                   this.Properties == objVideoConfig.Properties;
        }

        public static bool operator ==(VideoDeviceLocalConfig x, VideoDeviceLocalConfig y)
        {
            // Return true if the fields match:
            if (object.ReferenceEquals(x, y)) return true;
            // When exactly one side is null the devices differ. The casts keep this test from
            // calling the operator itself.
            if (((object)x == null || (object)y == null)) return false;
            else return x.Equals(y);
        }

        public static bool operator !=(VideoDeviceLocalConfig x, VideoDeviceLocalConfig y)
        {
            return !(x == y);
        }

        public override Int32 GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
