using System;

namespace MediaCommon.Audio
{
    public static class AudioUtils
    {
        /// <summary>A gain in dB as an amplitude ratio: 0 dB gives 1, -6 dB about 0.5.</summary>
        public static double ToRatio(double gain)
        {
            return Math.Pow(10, gain / 20);
        }
    }
}
