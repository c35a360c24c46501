/*
 * Serializable model of a station: its profanity filter settings, a cue-point delay correction, a
 * player buffer time, and the list of mounts it holds.
 */
using System;
using System.Collections.Generic;

namespace SolbeVex.MediaProxy.Common.WCF
{
    [Serializable()]
    public class StationModel
    {
        public StationModel()
        {
            // MountPoints starts as an empty list, so mounts can be added to a new station without
            // a null check.
            this.MountPoints = new List<MountModel>();
        }

        //station
        public int Id { get; set; }
        public string Name { get; set; }

        //profanity
        public bool ProfanityEnabled { get; set; }
        public string ProfanityMethod { get; set; }
        public string ProfanityContent { get; set; }
        public TimeSpan ProfanityDurationTime { get; set; }
        public TimeSpan ProfanityReactionTime { get; set; }
        public TimeSpan ProfanityRemainingTime { get; set; }
        public bool IsProfanityFiltering { get; set; }

        //Cue Point
        public TimeSpan CuePointDelayCorrection { get; set; }

        //Voice Tracking
        public TimeSpan PlayerBufferTime { get; set; }

        //mount
        public List<MountModel> MountPoints { get; set; }
    }
}
