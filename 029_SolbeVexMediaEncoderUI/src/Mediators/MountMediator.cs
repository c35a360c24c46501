/*
 * Keeps one mount's track mediators in step with the tracks listed in its MountModel and mirrors
 * them into the mount's view model. Every change to the view-model collection is made on the UI
 * thread. A track mediator matches a model track when the kinds agree and the numbers agree; stale
 * mediators are removed first, then existing ones are updated and missing ones are created through
 * TrackFactory. Update swaps in a new model from the station and raises StreamingChanged when the
 * streaming flag flips. Device-selection clicks on the view model are re-raised as
 * DeviceChangeRequested, carrying the mount's current audio and video device ids. The factory sets
 * Model and Logger, and only then calls Initialize.
 */
namespace SolbeVex.MediaEncoder.UI.Mediators
{
    #region Namespaces

    using SolbeVex.Common.Initialization;
    using SolbeVex.Common.UI.ApplicationControl;
    using SolbeVex.MediaEncoder.Models;
    using SolbeVex.MediaEncoder.Models.Audio;
    using SolbeVex.MediaEncoder.Models.Station;
    using SolbeVex.MediaEncoder.Models.Video;
    using SolbeVex.MediaEncoder.UI.Factories;
    using SolbeVex.MediaEncoder.UI.ViewModels;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    #endregion

    public class MountMediator : BaseMediator, IDisposable
    {
        #region Fields

        /// <summary>
        /// Holds the live mediators, one per matched track; it is changed only by UpdateViewModel's
        /// helpers and by Dispose.
        /// </summary>
        private readonly List<TrackMediator> trackMediators;

        #endregion

        public MountMediator()
        {
            this.trackMediators = new List<TrackMediator>();
        }

        #region Events

        /// <summary>
        /// Both events start with an empty handler, so invoking them with no subscribers is safe
        /// without a null check.
        /// </summary>
        public event EventHandler<DeviceChangeRequestEventArgs> DeviceChangeRequested = (e, m) => { };
        public event EventHandler<EventArgs> StreamingChanged = (e, m) => { };

        #endregion

        #region Properties

        public bool HasAudio
        {
            get
            {
                return this.trackMediators.Any(t => t.IsAudio);
            }
        }

        /// <summary>
        /// Any mediator that is not audio counts as video; with no tracks, both HasAudio and
        /// HasVideo are false.
        /// </summary>
        public bool HasVideo
        {
            get
            {
                return this.trackMediators.Any(t => !t.IsAudio);
            }
        }

        public List<TrackMediator> TrackMediators
        {
            // Returns the internal list itself, so callers see later additions and removals.
            get
            {
                return this.trackMediators;
            }
        }

        public string Name
        {
            get
            {
                return this.Model.Name;
            }
        }

        public override Common.Logging.Logger.ILogger Logger
        {
            get
            {
                return base.Logger;
            }
            set
            {
                // A null logger is stored but gets no context, since there is nothing to write to.
                base.Logger = value;

                if (value == null)
                {
                    return;
                }
                // Reads Model through Name, so Model must already be set when the logger is
                // assigned.
                base.Logger.Context["Mount"] = Name;
            }
        }

        [RequiredProperty]
        public MountViewModel ViewModel { get; set; }

        [RequiredProperty]
        public MountModel Model { get; set; }

        [RequiredProperty]
        public ITrackMediatorFactory TrackFactory { get; set; }

        #endregion

        public override void Initialize()
        {
            base.Initialize();
            this.UpdateViewModel();
            // Subscribed after the first sync, so a device request never reads a track list that
            // has not been built.
            this.ViewModel.DeviceSelectionRequested += this.OnDeviceSelectionRequested;
        }

        public void Dispose()
        {
            // Only disposes the track mediators; the list is left as it is.
            this.trackMediators.ForEach(t =>
            {
                t.Dispose();
            });
            this.ViewModel.DeviceSelectionRequested -= this.OnDeviceSelectionRequested;
        }

        public void Update(MountModel mountModel)
        {
            // The comparison must run before Model is replaced. For example, old false and new
            // true gives true, so StreamingChanged fires.
            bool streamingStatusChanged = mountModel.IsStreaming != Model.IsStreaming;
            this.Model = mountModel;
            if (streamingStatusChanged)
            {
                // Raised before the tracks are resynced, so handlers see the new Model but the old
                // track mediators.
                this.StreamingChanged.Invoke(this, EventArgs.Empty);
            }
            this.UpdateViewModel();
        }

        public string GetAudioDeviceId()
        {
            return this.GetDeviceId<AudioTrackModel>();
        }

        public string GetVideoDeviceId()
        {
            return this.GetDeviceId<VideoTrackModel>();
        }

        #region Private Methods

        private void UpdateViewModel()
        {
            // Stale mediators are removed before the model's tracks are walked, so a track whose
            // kind changed is rebuilt instead of matched. For example, model tracks audio 1 and
            // video 2 against mediators audio 1 and audio 3: audio 3 is removed, audio 1 is
            // updated, and video 2 is created.
            this.ViewModel.Name = this.Model.Name;
            // Iterates a copy, because RemoveTrackIfAbsent removes from trackMediators, and
            // removing from the list being iterated would break the enumeration.
            this.trackMediators.ToList().ForEach(this.RemoveTrackIfAbsent);
            this.Model.Media.Tracks.ForEach(this.UpdateTrackCollection);
        }

        private void RemoveTrackIfAbsent(TrackMediator trackMediator)
        {
            // A mediator survives only if some model track has the corresponding kind and a
            // TrackNumber equal to its TrackId.
            if (this.Model.Media.Tracks.Find(t => this.IsCorresponding(t.GetType(), trackMediator.GetType()) &&
                                                  t.TrackNumber == trackMediator.TrackId) != null)
            {
                return;
            }
            // The view model is dropped on the UI thread and synchronously, before the mediator is
            // disposed and forgotten.
            this.DispatchOnUiThreadSync(() =>
            {
                this.ViewModel.TrackViewModels.Remove(trackMediator.ViewModel);
            });
            trackMediator.Dispose();
            this.trackMediators.Remove(trackMediator);
        }

        /// <summary>
        /// Compares exact runtime types, so subclasses of these models or mediators never count as
        /// corresponding.
        /// </summary>
        private bool IsCorresponding (Type modelType, Type mediatorType)
        {
            if (modelType == typeof(AudioTrackModel) && mediatorType == typeof(AudioTrackMediator))
            {
                return true;
            }
            if (modelType == typeof(VideoTrackModel) && mediatorType == typeof(VideoTrackMediator))
            {
                return true;
            }
            return false;
        }

        private void UpdateTrackCollection(TrackModel trackModel)
        {
            // The match uses the same kind-and-number rule as RemoveTrackIfAbsent, so after the
            // removal pass at most the matching mediator remains.
            var trackMediator = this.trackMediators.Find(t => this.IsCorresponding(trackModel.GetType(), t.GetType()) &&
                                                              t.TrackId == trackModel.TrackNumber);

            if (trackMediator != null)
            {
                // Existing mediators get a fresh wrapper around the new track and the current
                // Model.
                trackMediator.Update(new TrackModelUi(trackModel, this.Model));
                return;
            }

            // The mediator is created on the UI thread. Because the dispatch is synchronous, the
            // captured variable is already set when the null check below runs.
            this.DispatchOnUiThreadSync(() =>
            {
                trackMediator = this.TrackFactory.CreateTrackMediator(trackModel, this.Model, this.Logger);
            });

            // The factory returns null for a null track; such a track is skipped.
            if (trackMediator == null)
            {
                return;
            }
            this.trackMediators.Add(trackMediator);

            this.DispatchOnUiThreadSync(() =>
            {
                this.ViewModel.TrackViewModels.Add(trackMediator.ViewModel);
            });
        }

        private void OnDeviceSelectionRequested(object sender, EventArgs e)
        {
            this.DeviceChangeRequested.Invoke(this, new DeviceChangeRequestEventArgs
            {
                SelectedAudioDeviceId = this.GetAudioDeviceId(),
                SelectedVideoDeviceId = this.GetVideoDeviceId(),
                Name = this.ViewModel.Name,
                HasVideo = HasVideo,
                HasAudio = HasAudio,
                IsStation = false
            });
        }
        /// <summary>
        /// Returns the DeviceId of the first track that is a T, or null when the model, its media,
        /// its track list or a matching track is missing.
        /// </summary>
        private string GetDeviceId<T>() where T: TrackModel
        {
            if (Model == null || Model.Media == null || Model.Media.Tracks == null)
            {
                return null;
            }
            var track = Model.Media.Tracks.FirstOrDefault(t => t is T);
            if (track == null)
            {
                return null;
            }

            return track.DeviceId;
        }
        #endregion
    }
}
