/*
 * Contract for building a station mediator bound to one station service id.
 */
using SolbeVex.Common.Logging.Logger;
using SolbeVex.MediaEncoder.UI.Mediators;

namespace SolbeVex.MediaEncoder.UI.Factories
{
    public interface IStationMediatorFactory
    {
        StationMediator CreateStationMediator(string stationServiceId, ILogger logger);
    }
}
