/*
 * Picks and builds the track mediator that matches a track model's concrete kind, pairing the
 * mediator with a matching view model. Video is checked before audio. Each mediator gets the
 * shared DeviceMediators, the track wrapped together with its mount, a child logger and then
 * Initialize. MountMediator calls this factory and skips a null result.
 */
namespace SolbeVex.MediaEncoder.UI.Factories
{
    #region Namespaces

    using SolbeVex.Common.Logging.Logger;
    using SolbeVex.MediaEncoder.Models;
    using SolbeVex.MediaEncoder.Models.Audio;
    using SolbeVex.MediaEncoder.Models.Station;
    using SolbeVex.MediaEncoder.Models.Video;
    using SolbeVex.MediaEncoder.UI.Mediators;
    using SolbeVex.MediaEncoder.UI.ViewModels;
    using SolbeVex.MediaEncoder.UI.ViewModels.Tracks;
    using System;

    using Unity;
    #endregion

    public class TrackMediatorFactory : ITrackMediatorFactory
    {
        /// <summary>
        /// Shared by every mediator this factory builds; it is assigned by reference, not copied.
        /// </summary>
        public IDeviceMediators DeviceMediators { get; set; }

        public IUnityContainer Container { private get; set; }

        public TrackMediator CreateTrackMediator(TrackModel trackModel, MountModel mountModel, ILogger logger)
        {
            // A null track yields null rather than an exception, and MountMediator simply adds
            // nothing in that case.
            if (trackModel == null)
            {
                return null;
            }
            // The `is` checks also match subclasses of the two track model types.
            if (trackModel is VideoTrackModel)
            {
                return this.CreateMediator<VideoTrackMediator, VideoTrackViewModel>(trackModel, mountModel, logger);
            }
            if (trackModel is AudioTrackModel)
            {
                return this.CreateMediator<AudioTrackMediator, AudioTrackViewModel>(trackModel, mountModel, logger);
            }

            // Any other TrackModel subtype is rejected here.
            throw new NotSupportedException("The specified track type is not supported.");
        }

        private TMediator CreateMediator<TMediator, TViewModel>(TrackModel trackModel, MountModel mountModel, ILogger logger)
            where TMediator : TrackMediator
            where TViewModel : TrackViewModel
        {
            // The mediator and its view model are resolved separately, so each call gets whatever
            // lifetime the container registers for them.
            var mediator = this.Container.Resolve<TMediator>();
            mediator.ViewModel = this.Container.Resolve<TViewModel>();
            mediator.DeviceMediators = this.DeviceMediators;
            // Each mediator sees the track through a TrackModelUi, so its Status can draw on
            // mount-level state as well as track data.
            mediator.Model = new TrackModelUi(trackModel, mountModel); ;
            mediator.Logger = logger.GetLogger(mediator);
            // Initialize is called only after every property above is set.
            mediator.Initialize();

            return mediator; 
        }
    }
}
