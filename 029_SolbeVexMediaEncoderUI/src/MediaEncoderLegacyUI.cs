/*
 * Declares the legacy form of the media encoder add-in, which only passes its display name to
 * LegacyUI.
 */
using System.AddIn;
using SolbeVex.Client.AddInBase.Legacy;

namespace SolbeVex.MediaEncoder.UI
{
    [AddIn("MediaEncoderUI", Version = "4.4.9", Publisher = "MireDex", Description = "MireDex")]
    public class MediaEncoderLegacyUI : LegacyUI
    {
        #region Constructor

        public MediaEncoderLegacyUI() : base("Media Encoder") {}

        #endregion
    }
}
