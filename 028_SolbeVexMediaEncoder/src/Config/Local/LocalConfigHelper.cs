/*
 * Defines the root of the encoder's local XML configuration and the abstract base for track
 * settings. MediaEncoderLocalConfig holds capture devices, written as AudioDevice or VideoDevice
 * elements by their runtime type, and stations, along with streaming and metering values. Its
 * Validate walks the stations in order, upper-casing each Id, and stops at the first failure.
 * Subclasses of TrackLocalConfig set the shared protected isValid field in their own Validate.
 */
using System;
using System.Collections.Generic;
using MediaCommon;
using MediaCommon.Audio;
using MediaCommon.Video;
using MediaCore.Devices;
using SolbeVex.Common.Logging;
using SolbeVex.MediaEncoder.Config.Local.Audio;
using SolbeVex.MediaEncoder.Config.Local.Video;
using SolbeVex.Common.Collections;
using SolbeVex.MediaEncoder.Config.Local;
using System.Xml.Serialization;
using System.Xml;

namespace SolbeVex.MediaEncoder.Config.Local
{
    [Serializable]
    public abstract class TrackLocalConfig
    {
        [XmlAttribute]
        public int Id { get; set; }

        [XmlElement]
        public String DeviceId { get; set;} 

        public bool IsValid
        {
            get { return isValid; }
        }
        protected bool isValid;

        public abstract bool Validate();
    }

    //This class is used for storing local configuration in the non-volatile memory (XML file)
    [Serializable()]
    [XmlRoot(ElementName = "VideoEncoderConfig")]
    public class MediaEncoderLocalConfig
    {
        /// <summary>
        /// Starting with empty lists lets Validate and Equals run on a config built in code that
        /// has no stations or devices.
        /// </summary>
        public MediaEncoderLocalConfig() 
        {
            CaptureDevices = new List<CaptureDeviceLocalConfig>();
            Stations = new List<StationLocalConfig>();
        }

        [XmlArray("CaptureDevices")]
        [XmlArrayItem("AudioDevice", typeof(AudioDeviceLocalConfig))]
        [XmlArrayItem("VideoDevice", typeof(VideoDeviceLocalConfig))]
        public List<CaptureDeviceLocalConfig> CaptureDevices { get; set; }
        
        [XmlArray("Stations")]
        [XmlArrayItem("Station", typeof(StationLocalConfig))]
        public List<StationLocalConfig> Stations { get; set; }

        /// <summary>
        /// XmlSerializer still writes public read-write properties that carry no attribute, as
        /// elements named after the property. IsValid is get-only, so it is not written.
        /// </summary>
        public uint VuMeterFrameRate { get; set; }
        public uint PeakSamplingDivider { get; set; }

        // Streamer buffer size
        public uint StreamerBufferSize { get; set; }

        public string StreamingIp { get; set; }
        public int StreamingPort { get; set; }

        public bool IsValid
        {
            get { return isValid; }
        }
        private bool isValid;

        public bool Validate()
        {
            for (Int32 i = 0; i < Stations.Count; i++)
            {
                if (String.IsNullOrEmpty(Stations[i].Id))
                {
                    isValid = false;
                    return isValid;
                }

                // Validate rewrites the Id in place, so a config saved after validation holds
                // upper-case station Ids.
                Stations[i].Id = Stations[i].Id.ToUpper();

                // Validate uniquness of station ID
                for (Int32 j = i + 1; j < Stations.Count; j++)
                {
                    // Later stations are not yet upper-cased, which is why the compare ignores
                    // case. With Ids "a", "B", "A", i = 0 turns "a" into "A" and then matches j =
                    // 2, so Validate fails.
                    if (String.Equals(Stations[i].Id, Stations[j].Id, StringComparison.CurrentCultureIgnoreCase))
                    {
                        isValid = false;
                        return isValid;
                    }
                }

                if (!Stations[i].Validate())
                {
                    isValid = false;
                    return isValid;
                }
            }

            isValid = true;
            return isValid;
        }

        //Overriden System.Object methods to ensure correct working of the == operator
        public override bool Equals(Object obj)
        {
            //Return false in the case of invalid cast
            if (obj == null)
                return false;

            MediaEncoderLocalConfig objMediaEncoderConfig = obj as MediaEncoderLocalConfig;

            if ((Object)objMediaEncoderConfig == null)
                return false;

            // Only the two lists are compared. VuMeterFrameRate, PeakSamplingDivider,
            // StreamerBufferSize, StreamingIp and StreamingPort do not affect equality.
            return Collection.Equals(Stations, objMediaEncoderConfig.Stations) &&
                   Collection.Equals(CaptureDevices, objMediaEncoderConfig.CaptureDevices);
           
        }

        public static bool operator ==(MediaEncoderLocalConfig x, MediaEncoderLocalConfig y)
        {
            // Return true if the fields match:
            if (object.ReferenceEquals(x, y)) return true;
            if (((object)x == null || (object)y == null)) return false;
            else return x.Equals(y);
        }

        public static bool operator !=(MediaEncoderLocalConfig x, MediaEncoderLocalConfig y)
        {
            return !(x == y);
        }

        public override Int32 GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
