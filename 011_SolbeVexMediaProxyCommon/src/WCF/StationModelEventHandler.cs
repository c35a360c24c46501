/*
 * Signature of StationClientService's station events, passing the affected station.
 */
namespace SolbeVex.MediaProxy.Common.WCF
{
	public delegate void StationModelEventHandler(object sender, StationModel station);
}
