using System;
using System.Linq;

namespace SolbeVex.Common.CuePoints.AlredorCue
{
    ///<summary>Constants for Alredor cue ad attributes</summary>
    public static class AdAttribute
    {
        ///<summary>Id of the attribute</summary>
        public const string Id = "ad_id";

        ///<summary>Type of ad</summary>
        public const string Type = "ad_type";

        ///<summary>Url for ad</summary>
        public const string Url = "ad_url";

        ///<summary>Specifies if this ad must be replace ad from audio feed.</summary>
        public const string Replace = "ad_replace";
    }

    ///<summary>Constants for Alredor cue attributes</summary>
    public static class CueAttribute
    {
        ///<summary>Unique id of cue</summary>
        public const string Id = "cue_id";

        ///<summary>Title of the cue</summary>
        public const string Title = "cue_title";

        ///<summary>Specifies if cue should be displayed</summary>
        public const string Display = "cue_display";

        ///<summary>Date and Time to start</summary>
        public const string TimeStart = "cue_time_start";

        ///<summary>Duration of the cue</summary>
        public const string TimeDuration = "cue_time_duration";
    }

    ///<summary>Possible values of Alredor cue type</summary>
    public static class CueType
    {
        ///<summary>A track cue</summary>
        public const string Track = "track";

        ///<summary>An ad cue</summary>
        public const string Ad = "ad";

        ///<summary>A speech cue</summary>
        public const string Speech = "speech";

        ///<summary>A sweeper cue</summary>
        public const string Sweeper = "sweeper";

        ///<summary>An audio cue</summary>
        public const string Audio = "audio";

        ///<summary>A sidekick cue</summary>
        public const string Sidekick = "sidekick";

        ///<summary>A recording cue</summary>
        public const string Recording = "recording";

        ///<summary>A profanity cue</summary>
        public const string Profanity = "profanity";

        ///<summary>A custom cue</summary>
        public const string Custom = "custom";
    }

    ///<summary>Constants for Alredor cue program attributes</summary>
    public static class ProgramAttribute
    {
        ///<summary>Id of the attribute</summary>
        public const string Id = "program_id";

        ///<summary>Title of the program</summary>
        public const string Title = "program_title";

        ///<summary>Homepage url</summary>
        public const string HomepageUrl = "program_homepage_url";

        ///<summary>Image url</summary>
        public const string ImageUrl = "program_image_url";

        ///<summary>Date and Time to start</summary>
        public const string TimeStart = "program_time_start";

        ///<summary>Duration of the cue</summary>
        public const string TimeDuration = "program_time_duration";
    }

    ///<summary>Constants for Alredor cue track attributes</summary>
    public static class TrackAttribute
    {
        ///<summary>Id of the attribute</summary>
        public const string Id = "track_id";

        ///<summary>Artist name</summary>
        public const string ArtistName = "track_artist_name";

        ///<summary>Album name</summary>
        public const string AlbumName = "track_album_name";

        ///<summary>Album year</summary>
        public const string AlbumYear = "track_album_year";

        ///<summary>Album publisher</summary>
        public const string Publisher = "track_album_publisher";

        ///<summary>Track genre</summary>
        public const string Genre = "track_genre";

        ///<summary>Url for cover</summary>
        public const string CoverUrl = "track_cover_url";

        ///<summary>Url for product</summary>
        public const string ProductUrl = "track_product_url";

        ///<summary>Url link for the channel's now playing page</summary>
        public const string NowplayingUrl = "track_nowplaying_url";

        ///<summary>International standard recording code</summary>
        public const string Isrc = "track_isrc";

        ///<summary>Format of the audio file</summary>
        public const string Format = "track_format";
    }
}
