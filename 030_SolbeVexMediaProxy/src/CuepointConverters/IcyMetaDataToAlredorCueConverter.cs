/*
 * Builds a track cue from ICY stream metadata. The mount, artist and title are trimmed and logged.
 * The result is a version 1, cached "track" cue whose timestamp is the connection time in
 * milliseconds, tagged icymetadata, with the title and artist name set as attributes.
 */
using System;
using SolbeVex.Common;
using SolbeVex.Common.CuePoints.AlredorCue;
using SolbeVex.Common.Logging;

namespace SolbeVex.MediaProxy.CuepointConverters
{
    public class IcyMetaDataToAlredorCueConverter : CuepointConverter
    {
        #region ICuepointConverter Members

        public stwcue Convert(string artistName, string songTitle, string mountPoint, UnixDateTime connectionTime)
        {          
            Logger.LogMessage("CuePoint : ICY Format Received.");
            Logger.LogMessage("{0} - {1}", LogMessageType.Debug, artistName, songTitle);           

            Logger.LogMessage("CuePoint : Values from Encoder [BEGIN]", LogMessageType.Debug);
            // Trim is called on all three strings, so a null artist, title or mount throws
            // NullReferenceException.
            mountPoint = mountPoint.Trim();
            Logger.LogMessage("CuePoint : {0} : {1}", LogMessageType.Debug, "Mount", mountPoint);
            artistName = artistName.Trim();
            Logger.LogMessage("CuePoint : {0} : {1}", new object[] {"Artist", artistName});
            songTitle = songTitle.Trim();
            Logger.LogMessage("CuePoint : {0} : {1}", LogMessageType.Debug, "Title", songTitle);

            var alredorCue = new stwcue();
            alredorCue.version = "1";
            alredorCue.mount = mountPoint;
            alredorCue.cuepoint.timestamp = (ulong) connectionTime.TotalMilliseconds;
            alredorCue.cuepoint.timestampSpecified = true;
            // ICY cues are always cached tracks; no value from the input can change the type or
            // the cache flag.
            alredorCue.cuepoint.cache = true;
            alredorCue.cuepoint.cacheSpecified = true;
            alredorCue.cuepoint.type = "track";
            alredorCue.cuepoint.attributes["alredor_original_type"] = "icymetadata";
            alredorCue.cuepoint.attributes["cue_title"] = songTitle;
            alredorCue.cuepoint.attributes["track_artist_name"] = artistName;

            return alredorCue;
        }

        #endregion
    }
}
