/*
 * Banner bar display modes for ASX playlists: automatic or fixed.
 */
using System.Xml.Serialization;
using System.Web;

namespace MediaCore.PlaylistParser.Asx
{
	public enum BannerBar
	{
		Auto,
		Fixed
	}
}
