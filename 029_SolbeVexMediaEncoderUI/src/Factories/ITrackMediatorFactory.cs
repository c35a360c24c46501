/*
 * Contract for building a track mediator from a track and the mount that owns it. The shown
 * implementation hands DeviceMediators to each mediator it builds.
 */
namespace SolbeVex.MediaEncoder.UI.Factories
{
    using SolbeVex.Common.Logging.Logger;

    using SolbeVex.MediaEncoder.Models;
    using SolbeVex.MediaEncoder.Models.Station;
    using SolbeVex.MediaEncoder.UI.Mediators;
    using SolbeVex.MediaEncoder.UI.ViewModels;

    public interface ITrackMediatorFactory
    {
        IDeviceMediators DeviceMediators { get; set; }
        TrackMediator CreateTrackMediator(TrackModel model, MountModel mountModel, ILogger logger);
    }
}
