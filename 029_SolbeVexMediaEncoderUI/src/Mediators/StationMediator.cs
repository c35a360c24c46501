/*
 * Mirrors the mounts of one station service as MountMediators keyed by mount name and keeps the
 * station view model's mount list in step. Service events for created, updated and deleted mounts
 * run under syncRoot. Their changes to the dictionary and the view model are pushed synchronously
 * onto the UI thread, so a second event waits until the first has finished. Initialize subscribes
 * to the service and then loads the existing mounts asynchronously on the UI thread. Each mount
 * mediator's StreamingChanged and DeviceChangeRequested events are collected here. The first
 * refreshes the station's count of streaming mounts; the second is forwarded. Device-selection
 * requests for the whole station are built from the first device ids found across the mounts.
 */
namespace SolbeVex.MediaEncoder.UI.Mediators
{
    using SolbeVex.MediaEncoder.Models.Station;
    using SolbeVex.MediaEncoder.UI.ViewModels.Tracks;
    using SolbeVex.MediaEncoder.UI.WcfServices;
    using SolbeVex.Common.UI.ApplicationControl;

    using System;
    using System.Collections.Generic;
    using System.Linq;

    using SolbeVex.MediaEncoder.UI.ViewModels;
    using SolbeVex.MediaEncoder.UI.Factories;

    public class StationMediator : BaseMediator, IDisposable
    {
        #region Fields

        /// <summary>
        /// Keyed by MountModel.Name, so two mounts with the same name share one mediator; a later
        /// one is treated as an update.
        /// </summary>
        private readonly Dictionary<string, MountMediator> mountMediators;

        /// <summary>
        /// Serialises the create, update and delete handlers against each other.
        /// </summary>
        private readonly object syncRoot = new object();

        #endregion

        #region Events

        /// <summary>
        /// Starts with an empty handler, so it can be invoked without a null check.
        /// </summary>
        public event EventHandler<DeviceChangeRequestEventArgs> DeviceChangeRequested = (e, m) => { };

        #endregion

        public StationMediator()
            : base()
        {
            this.mountMediators = new Dictionary<string, MountMediator>();
        }

        #region Properties

        public override Common.Logging.Logger.ILogger Logger
        {
            get
            {
                return base.Logger;
            }
            set
            {
                base.Logger = value;

                if (value == null)
                {
                    return;
                }
                // StationServiceId must already be set, because it is copied into the log context
                // here.
                base.Logger.Context["Station"] = this.StationServiceId;
            }
        }
        /// <summary>
        /// Returns a new list on each call, so callers can iterate it while the dictionary changes.
        /// </summary>
        public List<MountMediator> MountMediators
        {
            get
            {
                return this.mountMediators.Values.ToList();
            }
        }

        [Common.Initialization.RequiredProperty]
        public StationClientService StationService { get; set; }

        [Common.Initialization.RequiredProperty]
        public StationViewModel StationViewModel { get; set; }

        [Common.Initialization.RequiredProperty]
        public IMountMediatorFactory MountMediatorFactory { get; set; }

        [Common.Initialization.RequiredProperty]
        public string StationServiceId { get; set; }
        #endregion

        #region Methods

        public override void Initialize()
        {
            base.Initialize();
            // The events are wired before the initial load. AddNewMountManager turns a duplicate
            // name into an update, so a mount that arrives both ways is not added twice.
            this.StationService.MountCreated += this.OnMountCreated;
            this.StationService.MountDeleted += this.OnMountDeleted;
            this.StationService.MountUpdated += this.OnMountUpdated;
            this.StationViewModel.DeviceSelectionRequested += OnDeviceSelectionRequested;

            this.DispatchOnUiThreadAsync(
                () =>
                    {
                        this.StationViewModel.StationName = this.StationService.Name;
                        // Each existing mount goes through the same add-or-update path as a late
                        // create.
                        this.StationService.Mounts.ForEach(this.AddNewMountManager);
                        // Computes the initial streaming count once all existing mounts have been
                        // added.
                        UpdateStreamingStatus();
                    });
        }

        

        /// <summary>
        /// Unsubscribes from the service first, so no new mount events arrive while the mount
        /// mediators are being disposed.
        /// </summary>
        public void Dispose()
        {
            this.StationService.MountCreated -= this.OnMountCreated;
            this.StationService.MountDeleted -= this.OnMountDeleted;
            this.StationService.MountUpdated -= this.OnMountUpdated;

            foreach (var mediator in this.mountMediators)
            {
                mediator.Value.Dispose();
            }
        }

        /// <summary>
        /// Passes the id straight to the station service without checking it.
        /// </summary>
        public void UpdateDefaultAudioDevice(string deviceId)
        {
            this.StationService.SetDefaultAudioDevice(deviceId);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Must run on the UI thread because it adds to the view model's mount collection. Callers
        /// reach it through CreateMountManager or the UI-thread dispatch in Initialize.
        /// </summary>
        private void AddNewMountManager(MountModel mount)
        {
            // A null mount or a null name is logged as an error and ignored; an empty name is
            // still accepted as a key.
            if (mount == null)
            {
                Logger.LogMessage("Cannot add empty mount.", Common.Logging.LogMessageType.Error);
                return;
            }
            if (mount.Name == null)
            {
                Logger.LogMessage("Cannot add mount with empty name.", Common.Logging.LogMessageType.Error);
                return;
            }
            // An existing name is updated in place rather than replaced, so its mediator and view
            // model survive.
            if (this.mountMediators.ContainsKey(mount.Name))
            {
                Logger.LogMessage("AddNewMountManager: Updating mount: {0}", mount.Name);
                this.mountMediators[mount.Name].Update(mount);
                return;
            }

            // The station logger is passed on, and the mount factory derives a child logger from
            // it.
            var mountMediator = this.MountMediatorFactory.CreateMountMediator(mount, this.Logger);
            // Subscribed before the mediator is stored, so its streaming changes reach
            // UpdateStreamingStatus from the start.
            mountMediator.DeviceChangeRequested += OnMountDeviceChangeRequested;
            mountMediator.StreamingChanged += OnMountStreamingChanged;
            this.mountMediators.Add(mount.Name, mountMediator);

            // The view model is added only after the dictionary entry exists.
            this.StationViewModel.MountViewModels.Add(mountMediator.ViewModel);
        }

        private void OnMountStreamingChanged(object sender, EventArgs e)
        {
            this.UpdateStreamingStatus();
        }

        private void UpdateStreamingStatus()
        {
            // Counts mounts whose current model is streaming. For example, with three mounts of
            // which two are streaming, SetMountsStreaming(2) is called.
            this.StationViewModel.SetMountsStreaming(this.mountMediators.Values.Count(m => m.Model.IsStreaming));
        }

        private void OnMountUpdated(object sender, Common.Events.EventArgs<MountModel> e)
        {
            // Handled on the event thread, in order with deletes; the update waits on the lock and
            // on UI-thread dispatches.
            this.UpdateMount(e.EventData);
        }

        /// <summary>
        /// Behaves as an upsert: an unknown mount is created here instead of being dropped.
        /// </summary>
        private void UpdateMount(MountModel mountModel)
        {
            lock (this.syncRoot)
            {
                // A null model or name is logged here and returns null. It then reaches
                // CreateMountManager, where AddNewMountManager logs again and adds nothing.
                var mountMediator = this.GetMountMediator("OnMountUpdated", mountModel);
                if (mountMediator == null)
                {
                    // Runs while syncRoot is held, so concurrent create and delete handlers wait
                    // until the UI-thread add has finished.
                    this.CreateMountManager(mountModel);
                    return;
                }

                mountMediator.Update(mountModel);
            }
        }

        /// <summary>
        /// Removes a mount's mediator and view model when the service reports the mount gone;
        /// unknown names are ignored.
        /// </summary>
        private void OnMountDeleted(object sender, Common.Events.EventArgs<MountModel> e)
        {
            // Checked outside the lock, so invalid events never wait on syncRoot.
            if (e.EventData == null || e.EventData.Name == null)
            {
                Logger.LogMessage("OnMountDeleted: Event data is empty.", Common.Logging.LogMessageType.Error);
                return;
            }

            lock (this.syncRoot)
            {
                var m = this.GetMountMediator("OnMountDeleted", e.EventData);
                if (m == null)
                {
                    return;
                }

                var name = e.EventData.Name;
                // The dictionary entry and the view model are removed together on the UI thread
                // and synchronously, so the UI collection and the dictionary never disagree about
                // this mount after the call.
                this.DispatchOnUiThreadSync(
                    () =>
                        {
                            this.mountMediators.Remove(name);
                            this.StationViewModel.MountViewModels.Remove(m.ViewModel);
                        });
                // Disposed after removal, which also disposes its track mediators.
                m.Dispose();
            }
        }

        /// <summary>
        /// Wraps FindMediator with logging. A null model is an error; an unknown name is logged
        /// under the caller's operation label.
        /// </summary>
        private MountMediator GetMountMediator(string operation, MountModel model)
        {
            if (model == null || model.Name == null)
            {
                Logger.LogMessage("Cannot get mount mediator for empty model", Common.Logging.LogMessageType.Error);
                return null;
            }
            var mountMediator = this.FindMediator(model);
            if (mountMediator == null)
            {
                Logger.LogMessage("{0} Mount: {1} not found.", operation, model.Name);
            }
            return mountMediator;
        }

        private MountMediator FindMediator(MountModel mountModel)
        {
            if (mountModel == null || mountModel.Name == null)
            {
                return null;
            }
            MountMediator mountMediator;
            // TryGetValue leaves the out variable null when the name is absent.
            this.mountMediators.TryGetValue(mountModel.Name, out mountMediator);

            return mountMediator;
        }

        private void OnMountCreated(object sender, Common.Events.EventArgs<MountModel> e)
        {
            this.CreateMount(e.EventData);
        }

        /// <summary>
        /// Creates the mount only if its name is not yet known, so a repeated create event does
        /// nothing.
        /// </summary>
        private void CreateMount(MountModel mountModel)
        {
            lock (this.syncRoot)
            {
                if (this.FindMediator(mountModel) != null)
                {
                    return;
                }

                this.CreateMountManager(mountModel);
            }
        }

        private void CreateMountManager(MountModel mountModel)
        {
            // Synchronous, so callers holding syncRoot keep it until the new mediator and view
            // model are in place.
            this.DispatchOnUiThreadSync(() => { this.AddNewMountManager(mountModel); });
        }

        /// <summary>
        /// Raised for the whole station with IsStation set; HasAudio and HasVideo are true if any
        /// mount has such a track.
        /// </summary>
        private void OnDeviceSelectionRequested(object sender, EventArgs eventArgs)
        {
            DeviceChangeRequested.Invoke(this, new DeviceChangeRequestEventArgs
            {
                SelectedAudioDeviceId = this.GetDeviceId(m => m.GetAudioDeviceId()),
                SelectedVideoDeviceId = this.GetDeviceId(m => m.GetVideoDeviceId()),
                Name = this.StationService.Name,
                HasAudio = this.mountMediators.Values.Any(m => m.HasAudio),
                HasVideo = this.mountMediators.Values.Any(m => m.HasVideo),
                IsStation = true
                
            });
        }

        /// <summary>
        /// Walks a snapshot of the mounts in dictionary order and returns the first non-null id;
        /// with no mounts, or no ids, it returns null.
        /// </summary>
        private string GetDeviceId(Func<MountMediator, string> getDeviceIdPredicate)
        {
            if (this.MountMediators == null)
            {
                return null;
            }
            foreach (var mountMediator in MountMediators)
            {
                var deviceId = getDeviceIdPredicate(mountMediator);
                if (deviceId != null)
                {
                    return deviceId;
                }
            }

            return null;
        }
        /// <summary>
        /// Forwards the mount's arguments unchanged, so IsStation stays false; only the sender
        /// becomes the station mediator.
        /// </summary>
        private void OnMountDeviceChangeRequested(object sender, DeviceChangeRequestEventArgs eventArgs)
        {
            this.DeviceChangeRequested.Invoke(this, eventArgs);
        }
        #endregion
    }
}
