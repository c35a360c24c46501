/*
 * Holds the station service name as a compile-time constant.
 */
namespace SmConnect.WcfServices.MediaProxy
{
    public class ServiceNames
    {
        public const string StationService = "StationService";
    }
}
