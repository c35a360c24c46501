/*
 * Holds ASX element and attribute names as upper-case constants, which WmxParser uses to find
 * elements and to sort child elements into its text, address and format lists.
 */
namespace MediaCore.PlaylistParser.Asx
{
    /// <summary>Element and attribute names of the ASX format.</summary>
    public static class AsxTag
    {
        /// <summary>
        /// Each value must stay upper case: WmxParser checks upper-cased names with a
        /// case-sensitive Contains, so a lower-case value would never match there.
        /// </summary>
        public const string Asx = "ASX";
        public const string Entry = "ENTRY";
        public const string EntryRef = "ENTRYREF";
        public const string Repeat = "REPEAT";
        public const string Ref = "REF";
        public const string Href = "HREF";
        /// <summary>
        /// A PARAM child becomes an attribute keyed by its NAME value and holding its VALUE value.
        /// </summary>
        public const string Param = "PARAM";
        public const string Name = "NAME";
        public const string Value = "VALUE";
        public const string Version = "VERSION";
        public const string InPreview = "PREVIEWMODE";
        public const string BannerStyle = "BANNERBAR";
        public const string Title = "TITLE";
        public const string Author = "AUTHOR";
        public const string Copyright = "COPYRIGHT";
        public const string Abstract = "ABSTRACT";
        public const string MoreInfo = "MOREINFO";
        public const string Base = "BASE";
        public const string Count = "COUNT";
        public const string ClientSkip = "CLIENTSKIP";
        public const string SkipIfRef = "SKIPIFREF";
    }
}
