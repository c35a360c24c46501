/*
 * Connects station services to the user interface and sends capture-device choices back to each
 * station. The base controller calls AddStationService and RemoveStationService when a service
 * named "StationService" appears or goes away. Each call creates or tears down one
 * StationMediator, and the UI thread adds or removes that mediator's view model in MainViewModel.
 * The dictionary of mediators is shared with ClearServices and Dispose, and add, remove and clear
 * each take stationListLock. When a mediator asks for a device change, a capture dialog is shown
 * and the confirmed audio and video device ids are sent to the station service, one mount at a
 * time.
 */
using System.Collections.Generic;
using System.Linq;
using SolbeVex.Common.Collections;
using SolbeVex.Common.Initialization;
using SolbeVex.Common.UI.WindowControl;
using SolbeVex.MediaEncoder.UI.Factories;
using SolbeVex.MediaEncoder.UI.Mediators;
using SolbeVex.MediaEncoder.UI.ViewModels;
using SolbeVex.MediaEncoder.WCF;
using MediaUI.Mediators;
using MediaUI.ViewModels;

namespace SolbeVex.MediaEncoder.UI
{
    public class CoreClientController : CoreDeviceController, IDeviceMediators
    {
        #region Members

        private bool disposed;
        /// <summary>
        /// Guards stationMediatorsLookup in the add, remove and clear paths.
        /// </summary>
        private readonly object stationListLock;
        /// <summary>
        /// Maps a station service id to its single mediator, so a repeated add for the same id is
        /// ignored.
        /// </summary>
        private readonly Dictionary<string, StationMediator> stationMediatorsLookup;

        #endregion

        #region Public Properties

        [RequiredProperty]
        public MainViewModel MainViewModel { get; set; }

        [RequiredProperty]
        public IStationMediatorFactory StationMediatorFactory { get; set; }

        #endregion

        #region Constructor

        public CoreClientController()
        {
            stationListLock = new object();
            stationMediatorsLookup = new Dictionary<string, StationMediator>();
            // Registers both callbacks with the base controller under the service name
            // "StationService".
            AddServiceManagementCallbacks("StationService", AddStationService, RemoveStationService);
        }

        #endregion

        #region Public Methods

        public override void Dispose()
        {
            // The base is disposed first, and the flag below then makes any later call skip
            // disposing the mediators a second time.
            base.Dispose();
            if (disposed)
                return;
            disposed = true;
            // Each mediator is disposed together with its station service; the dictionary itself
            // is left as it is.
            stationMediatorsLookup.ForEach(v => { v.Value.Dispose(); v.Value.StationService.Dispose(); });
        }

        /// <summary>
        /// Scans the audio capture mediators and returns the first one whose view model ID equals
        /// deviceId by string value, or null if none does. Entries with a null mediator, view model
        /// or ID are skipped, so a null deviceId never matches anything.
        /// </summary>
        public AudioCaptureDeviceMediator GetAudioCaptureDeviceMediator(string deviceId)
        {
            foreach (var audioCaptureMediator in AudioCaptureMediators)
            {
                // ReSharper disable PossibleNullReferenceException
                if (audioCaptureMediator == null || audioCaptureMediator.ViewModel == null || audioCaptureMediator.ViewModel.ID == null)
                    continue;
                // ReSharper restore PossibleNullReferenceException
                if (audioCaptureMediator.ViewModel.ID == deviceId)
                    return audioCaptureMediator;
            }
            return null;
        }

        /// <summary>
        /// Same lookup as the audio version, over the video capture mediators.
        /// </summary>
        public VideoCaptureDeviceMediator GetVideoCaptureDeviceMediator(string deviceId)
        {
            foreach (var videoCaptureMediator in VideoCaptureMediators)
            {
                // ReSharper disable PossibleNullReferenceException
                if (videoCaptureMediator == null || videoCaptureMediator.ViewModel == null || videoCaptureMediator.ViewModel.ID == null)
                // ReSharper restore PossibleNullReferenceException
                    continue;
                if (videoCaptureMediator.ViewModel.ID == deviceId)
                    return videoCaptureMediator;
            }
            return null;
        }

        #endregion

        #region Protected Methods

        protected override void ClearServices()
        {
            base.ClearServices();
            lock (stationListLock)
            {
                // Under the lock, each mediator is unsubscribed, queued for removal from the UI
                // and disposed along with its service, and only then is the dictionary emptied.
                stationMediatorsLookup.Values.ForEach(RemoveMediator);
                stationMediatorsLookup.Clear();
            }
        }

        #endregion

        #region Private Methods

        private void AddStationService(string stationServiceId)
        {
            lock (stationListLock)
            {
                // An id that is already known is ignored, so its mediator and its station entry in
                // the UI are not created twice.
                if (stationMediatorsLookup.ContainsKey(stationServiceId))
                    return;
                var stationMediator = StationMediatorFactory.CreateStationMediator(stationServiceId, Logger);
                stationMediatorsLookup.Add(stationServiceId, stationMediator);
                // The handler is attached before the view model is queued to the UI, so device
                // requests from this mediator are handled from the moment it is added.
                stationMediator.DeviceChangeRequested += OnDeviceChangeRequested;
                DispatchOnUiThreadAsync(() => MainViewModel.AddStation(stationMediator.StationViewModel));
            }
        }

        private void RemoveStationService(string stationServiceId)
        {
            lock (stationListLock)
            {
                // An unknown id is ignored.
                if (!stationMediatorsLookup.ContainsKey(stationServiceId))
                    return;
                var mediator = stationMediatorsLookup[stationServiceId];
                stationMediatorsLookup.Remove(stationServiceId);
                RemoveMediator(mediator);
            }
        }

        private void RemoveMediator(StationMediator mediator)
        {
            mediator.DeviceChangeRequested -= OnDeviceChangeRequested;
            // The view model is read into a local now, so the UI removal that runs later does not
            // read it from a mediator that has already been disposed.
            var stationViewModel = mediator.StationViewModel;
            DispatchOnUiThreadAsync(() => MainViewModel.RemoveStation(stationViewModel));
            mediator.Dispose();
            mediator.StationService.Dispose();
        }

        private void OnDeviceChangeRequested(object sender, DeviceChangeRequestEventArgs args)
        {
            // For a station named "A" the title is "Station A Devices"; for a mount named "M1" it
            // is "Mount M1 Devices".
            var title = string.Format("{0} {1} Devices", args.IsStation ? "Station" : "Mount", args.Name);
            var station = (StationMediator) sender;
            SelectDevicesPanelViewModel result = DisplayCaptureDialog(title, args.HasAudio, args.HasVideo,
                                    args.SelectedAudioDeviceId, args.SelectedVideoDeviceId);
            // Nothing is sent unless the dialog is confirmed.
            if (result.DialogResult != true)
                return;
            // A device that was not selected is passed on as a null id.
            var audioDeviceId = result.SelectedAudioDevice != null ? result.SelectedAudioDevice.Service.Id : null;
            var videoDeviceId = result.SelectedVideoDevice != null ? result.SelectedVideoDevice.Service.Id : null;

            if (args.IsStation)
            {
                // For a station request, the default audio device is changed only when an audio
                // device was chosen, and then every mount of the station is updated with both ids.
                if (audioDeviceId != null)
                    station.UpdateDefaultAudioDevice(audioDeviceId);
                station.MountMediators.ForEach(m => UpdateMount(station.StationService, m, audioDeviceId, videoDeviceId));
            }
            else
            {
                // For a mount request, the mount is found by name; if none matches, Find gives
                // null and UpdateMount does nothing.
                var mountMed = station.MountMediators.Find(m => m.Name == args.Name);
                UpdateMount(station.StationService, mountMed, audioDeviceId, videoDeviceId);
            }
        }

        private void UpdateMount(IStationService service, MountMediator mount, string audioDeviceId, string videoDeviceId)
        {
            if (mount == null || mount.TrackMediators == null)
                return;
            // Track ids are split by kind. For audio tracks 1 and 3 and video track 2, the calls
            // are SetAudioDevice(name, [1, 3], audio) and SetVideoDevice(name, [2], video). A kind
            // with no tracks sends no call.
            var audioTracks = mount.TrackMediators.Where(t => t.IsAudio).Select(t => t.TrackId).ToList();
            var videoTracks = mount.TrackMediators.Where(t => !t.IsAudio).Select(t => t.TrackId).ToList();
            if (audioTracks.Count != 0)
                service.SetAudioDevice(mount.Name, audioTracks, audioDeviceId);
            if (videoTracks.Count != 0)
                service.SetVideoDevice(mount.Name, videoTracks, videoDeviceId);
        }

        #endregion
    }
}
