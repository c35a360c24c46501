/*
 * Format, cue point type and track list of a mount's media; the constructor starts Tracks as an
 * empty list, not null, so callers can add tracks at once.
 */
using System;
using System.Collections.Generic;

namespace SolbeVex.MediaEncoder.Models.Station
{
    [Serializable]
    public class MediaModel
    {
        public MediaModel()
        {
            Tracks = new List<TrackModel>();
        }

        public string Format { get; set; }

        public string CuePointType { get; set; }

        public List<TrackModel> Tracks { get; set; }
    }
}
