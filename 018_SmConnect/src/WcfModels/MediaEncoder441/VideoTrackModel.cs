/*
 * Describes a video track exchanged through data contracts, adding frame rate, size, aspect ratio
 * and key-frame interval to the inherited track fields. Equals compares the inherited device name,
 * track number, codec and bitrate plus all five video fields. The == and != operators route
 * through Equals. The hash uses only a subset of those fields, so equal tracks still hash alike.
 * ToString gives a short size-and-rate label.
 */
using System;
using System.Runtime.Serialization;

namespace SmConnect.WcfModels.MediaEncoder441
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/SolbeVex.MediaEncoder.Models.Video")]
    public class VideoTrackModel : TrackModel
    {
        // backing field name _x003C_xxx_x003E_k__BackingField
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
            var o = obj as VideoTrackModel;

            if (o == null)
            {
                return false;
            }

            return DeviceName == o.DeviceName
                && TrackNumber == o.TrackNumber
                && Codec == o.Codec
                && Bitrate == o.Bitrate
                && FrameRate == o.FrameRate
                && Width == o.Width
                && Height == o.Height
                && AspectRatio == o.AspectRatio
                && KeyFrameInterval == o.KeyFrameInterval;
        }

        public static bool operator ==(VideoTrackModel x, VideoTrackModel y)
        {
            if (object.ReferenceEquals(x, y))
            {
                return true;
            }

            // Casting to object makes these null checks reference comparisons; using == on the
            // typed parameters would re-enter this operator and recurse.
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
            unchecked
            {
                int hash = 17;
                // Example: width 1920, height 1080 and interval 2 give 2385049. Only fields that
                // Equals also checks feed in, so equal tracks always share a hash.
                hash = hash * 31 + Width;
                hash = hash * 31 + Height;
                hash = hash * 31 + KeyFrameInterval;
                return hash;
            }
        }

        public override string ToString()
        {
            // Prints, for example, "1920 X 1080  29.97fps", using the current culture's decimal
            // separator.
            return String.Format("{0} X {1}  {2}fps", Width, Height, FrameRate.ToString("F2"));
        }
    }
}
