/*
 * Holds the station service path segment used for this encoder's addresses.
 */
namespace SmConnect.WcfServices.MediaEncoder430
{
    public class ServiceName
    {
        public const string StationService = "StationService";
    }
}
