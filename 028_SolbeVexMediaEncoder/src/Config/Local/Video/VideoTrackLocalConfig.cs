using System;

namespace SolbeVex.MediaEncoder.Config.Local.Video
{
    /// <summary>
    /// A video track; it only carries the Id and DeviceId from its base class.
    /// </summary>
    [Serializable()]
    public class VideoTrackLocalConfig : TrackLocalConfig
    {
        /// <summary>
        /// Checks is configuration valid and sets IsValid flag accordingly
        /// </summary>
        public override Boolean Validate()
        {
            // Always valid; Id and DeviceId are not checked.
            isValid = true;
            return isValid;
        }

        //Overriden System.Object methods to ensure correct working of the == operator
        public override Boolean Equals(Object obj)
        {
            //Return false in the case of invalid cast
            if (obj == null)
                return false;

            VideoTrackLocalConfig objVideoDeviceConfig = obj as VideoTrackLocalConfig;

            if ((Object)objVideoDeviceConfig == null)
                return false;

            // Equal when the track Id and device Id match.
            return this.Id == objVideoDeviceConfig.Id &&
                   this.DeviceId == objVideoDeviceConfig.DeviceId;
        }

        public static bool operator ==(VideoTrackLocalConfig x, VideoTrackLocalConfig y)
        {
            // Return true if the fields match:
            if (Object.ReferenceEquals(x, y)) return true;
            if (((object)x == null || (object)y == null)) return false;
            else return x.Equals(y);
        }

        public static bool operator !=(VideoTrackLocalConfig x, VideoTrackLocalConfig y)
        {
            return !(x == y);
        }

        /// <summary>
        /// Reference-based hash, so it does not follow Equals.
        /// </summary>
        public override Int32 GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
