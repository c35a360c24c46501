/*
 * Maps a media format name to the FLV audio format enum by exact, case-sensitive match on six
 * names.
 */
using System;
using MediaCommon;

namespace MediaCore.Multiplexer.Flv.Audio
{
    public static class FlvAudioFormatHelper
    {
        public static FlvAudioFormat GetAudioFormat(string format)
        {
            switch (format)
            {
                case "PCM":
                    return FlvAudioFormat.LPCM;
                case "ADPCM":
                    return FlvAudioFormat.ADPCM;
                case "AAC":
                    return FlvAudioFormat.AAC;
                case "MP3":
                    return FlvAudioFormat.MP3;
                case "LPCMLE":
                    return FlvAudioFormat.LPCMLE;
                case "NellyMoser":
                    return FlvAudioFormat.NellyMoser;
                default:
                    // Any other name throws, including null or a different case such as "mp3".
                    throw new Exception("Unsupported audio format: " + format);
            }
        }
    }
}
