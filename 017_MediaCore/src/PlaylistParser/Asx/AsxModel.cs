using System.Collections.Generic;
using MediaCore.PlaylistParser.Asx.Elements;

namespace MediaCore.PlaylistParser.Asx
{
    /// <summary>
    /// Attributes are read through GetAttribute. PreviewMode and BannerBar lowercase the value
    /// before comparing, so "YES" and "Fixed" also match.
    /// </summary>
    public class AsxModel : AsxBase
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public AsxModel()
        {
            // Every collection starts empty, so a model that no builder has filled still returns
            // empty lists rather than null.
            Params = new Dictionary<string, string>();
            Attributes = new Dictionary<string, string>();
            Entries = new List<AsxEntry>();
            Repeats = new List<Repeat>();
            EntryRefs = new List<EntryRef>();
        }

        /// <summary>
        /// The version of the ASX XML. This property is optional. Also, it's value doesn't
        /// matter because ASX XML is backward compatible.
        /// </summary>
        public string Version { get { return GetAttribute(AsxTag.Version); } }

        /// <summary>
        /// If the value is 'yes', the video is in preview mode. Otherwise, preview mode is turned off.
        /// </summary>
        public bool PreviewMode { get { return GetAttribute(AsxTag.InPreview).ToLower() == "yes"; } }

        /// <summary>
        /// Banner bar style. Default is <see cref="BannerBar.Auto"/>.
        /// </summary>
        public BannerBar BannerBar { get { return GetAttribute(AsxTag.BannerStyle).ToLower() == "fixed" ? BannerBar.Fixed : BannerBar.Auto; } }

        /// <summary>
        /// List of ASX entries.
        /// </summary>
        public List<AsxEntry> Entries { get; set; }

        /// <summary>
        /// List of entry references.
        /// </summary>
        public List<EntryRef> EntryRefs { get; set; }

        /// <summary>
        /// List of repeats.
        /// </summary>
        public List<Repeat> Repeats { get; set; }
    }
}
