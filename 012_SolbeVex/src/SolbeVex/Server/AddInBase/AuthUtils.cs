/*
 * Builds a URL-encoded token from stations, pairing each name and password with semicolons and
 * joining pairs with pipes.
 */
using System.Linq;
using SolbeVex.Component.Server.AddIn.AddInViews.V2000.Data;

namespace SolbeVex.Server.AddInBase
{
	public static class AuthUtils
	{
		public static string GetUrlAuthToken(System.Collections.Generic.IEnumerable<StationInfo> stations)
		{
			// Stations A/x and B/y yield "A;x|B;y" before encoding.
			return System.Web.HttpUtility.UrlEncode(string.Join("|", stations.Select(station => station.Name + ";" + station.Password).ToArray()));
		}
	}
}
