/*
 * Shared media types that set only the major type and subtype: PCM for audio and 24-bit RGB for
 * video.
 */
using DirectShowLib;

namespace MediaCore
{
    public static class MediaTypes
    {
        public static readonly AMMediaType AudioPcm = new AMMediaType{majorType = MediaType.Audio, subType = MediaSubType.PCM};
        public static readonly AMMediaType VideoRgb = new AMMediaType{majorType = MediaType.Video, subType = MediaSubType.RGB24};
    }
}
