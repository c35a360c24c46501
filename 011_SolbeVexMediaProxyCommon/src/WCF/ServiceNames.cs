/*
 * Names the WCF station service that StationClientService and WcfServicesManager start.
 */
namespace SolbeVex.MediaProxy.Common.WCF
{
    public class ServiceNames
	{
        public const string StationService = "StationService";
	}
}
