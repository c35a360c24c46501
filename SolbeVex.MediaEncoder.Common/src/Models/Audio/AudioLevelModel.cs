using System;

namespace SolbeVex.MediaEncoder.Models.Audio
{
    /// <summary>
    /// The audio-level alert and injection settings of a mount.
    /// </summary>
    [Serializable]
    public class AudioLevelModel
    {
        /// <summary>
        /// A new instance has every alert and injection off and every value 0; nothing here sets
        /// other defaults.
        /// </summary>
        public bool DeadairEnable { get; set; }

        public double DeadairPower { get; set; }

        public bool LowlevelEnable { get; set; }

        public double LowlevelPower { get; set; }

        public bool ClippingEnable { get; set; }

        public double ClippingPower { get; set; }

        public int AlertTimeout { get; set; }

        public bool InjectionEnable { get; set; }

        public int InjectionSamplesPerPacket { get; set; }

        public int InjectionPacketMS { get; set; }
    }
}
