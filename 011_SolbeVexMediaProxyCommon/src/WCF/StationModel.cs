/*
 * Holds one station's name, profanity-filter settings and timings, cue-point correction, player
 * buffer and mount points. The constructor gives MountPoints an empty list, so mounts can be added
 * to a new station at once.
 */
using System;
using System.Collections.Generic;

namespace SolbeVex.MediaProxy.Common.WCF
{
    [Serializable]
    public class StationModel
    {
        public StationModel()
        {
            MountPoints = new List<MountModel>();
        }

		public int Id{ get; set; }
		public string Name {get; set;}
		public bool ProfanityEnabled {get; set;}
		public string ProfanityMethod{ get; set; }
		public string ProfanityContent { get; set; }
		public TimeSpan ProfanityDurationTime { get; set; }
		public TimeSpan ProfanityReactionTime { get; set; }
		public TimeSpan ProfanityRemainingTime { get; set; }
		public bool IsProfanityFiltering { get; set; }
        public TimeSpan CuePointDelayCorrection { get; set; }
        public TimeSpan PlayerBufferTime { get; set; }
        public List<MountModel> MountPoints {get; set;}
    }
}
