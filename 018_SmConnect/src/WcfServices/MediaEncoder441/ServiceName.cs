/*
 * Holds the station service name as a compile-time constant.
 */
namespace SmConnect.WcfServices.MediaEncoder441
{
    public class ServiceName
    {
        public const string StationService = "StationService";
    }
}
