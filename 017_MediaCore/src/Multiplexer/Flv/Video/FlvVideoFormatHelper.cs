/*
 * Maps a video format string to its FLV codec value using a case-sensitive match. "FLV4" maps to
 * VP6 and "avc1" to AVC, while any other string, null included, falls to default and throws.
 */
using System;
using MediaCommon;

namespace MediaCore.Multiplexer.Flv.Video
{
    public static class FlvVideoFormatHelper
    {
        #region Public methods

        public static FlvVideoFormat GetVideoFormat(string format)
        {
            switch (format)
            {
                case "JPEG":
                    return FlvVideoFormat.JPEG;
                case "H263":
                    return FlvVideoFormat.H263;
                case "ScreenVideo":
                    return FlvVideoFormat.ScreenVideo;
                case "FLV4":
                    return FlvVideoFormat.VP6;
                case "VP6_alpha":
                    return FlvVideoFormat.VP6_alpha;
                case "ScreenVideo2":
                    return FlvVideoFormat.ScreenVideo2;
                case "avc1":
                    return FlvVideoFormat.AVC;
                default:
                    // For a null format the concatenation adds nothing, so the message ends after
                    // the colon.
                    throw new Exception("Unsupported video format: " + format);
            }
        }

        #endregion
    }
}
