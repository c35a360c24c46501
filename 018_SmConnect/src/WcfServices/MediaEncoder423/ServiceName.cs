/*
 * Holds the path segment used to build the station endpoint address.
 */
using SmConnect.WcfModels.MediaEncoder423;

namespace SmConnect.WcfServices.MediaEncoder423
{
    public class ServiceName
    {
        public const string StationService = "StationService";
    }
}
