/*
 * Declares an add-in entry point whose only logic is passing a display name to the LegacyUI base
 * constructor.
 */
using System.AddIn;
using SolbeVex.Client.AddInBase.Legacy;

namespace SolbeVex.MediaProxy.UI
{
    [AddInAttribute("MediaProxyUI",
		Version = "4.4.12",
        Publisher = "MireDex",
		Description = "MireDex")]
	public class MediaProxyLegacyUI : LegacyUI
    {
        public MediaProxyLegacyUI() : base("Media Proxy")
        {
        }
    }
}
