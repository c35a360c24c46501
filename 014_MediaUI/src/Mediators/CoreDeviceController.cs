namespace MediaUI.Mediators
{
    using MediaUI.ViewModels;
    using MediaUI.Wcf;
    using MediaCommon.Wcf;
    using SolbeVex.Common.Collections;
    using SolbeVex.Common.Logging;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using SolbeVex.Common.Wcf.Proxies;
    using SolbeVex.Common.UI.ApplicationControl;


    /// <summary>
    /// Contains mediators for managing UI components of audio capture, audio playback and video capture formed
    /// by assigned services.
    /// <para>Assigned sevices are accessed via WCF connection and kept up to dateby catching notifications about 
    /// adding/removing a device.</para>
    /// </summary>
    public class CoreDeviceController : BaseWcfClientController
    {
        /// <summary>
        /// Gets mediators for audio captures.
        /// </summary>
        public ObservableCollection<AudioCaptureDeviceMediator> AudioCaptureMediators
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets mediators for audio playbacks.
        /// </summary>
        public ObservableCollection<AudioPlaybackDeviceMediator> AudioPlaybackMediators
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets mediators for video captures.
        /// </summary>
        public ObservableCollection<VideoCaptureDeviceMediator> VideoCaptureMediators
        {
            get;
            private set;
        }

        private bool disposed;

        /// <summary>
        /// Initializes CoreDeviceController.
        /// </summary>
        public CoreDeviceController()
        {
            AudioCaptureMediators = new ObservableCollection<AudioCaptureDeviceMediator>();
            AudioPlaybackMediators = new ObservableCollection<AudioPlaybackDeviceMediator>();
            VideoCaptureMediators = new ObservableCollection<VideoCaptureDeviceMediator>();

            AddServiceManagementCallbacks("AudioCaptureDeviceService", AddAudioCaptureDevice, RemoveAudioCaptureDevice);
            AddServiceManagementCallbacks("AudioPlaybackDeviceService", AddAudioPlaybackDevice, RemoveAudioPlaybackDevice);
            AddServiceManagementCallbacks("VideoCaptureDeviceService", AddVideoCaptureDevice, RemoveVideoCaptureDevice);
        }

        /// <summary>
        /// Releases all resources used by this service.
        /// <para>Disposes mediators for all devices and does clean up.</para>
        /// </summary>
        public override void Dispose()
        {
            // The base class is disposed before the guard, so it runs on every call; only the
            // mediators are guarded to be disposed once.
            base.Dispose();

            if (this.disposed)
            {
                return;
            }

            this.disposed = true;

            // Mediators are disposed but left in the collections; the collections are not cleared
            // here.
            AudioCaptureMediators.ForEach(s => s.Dispose());
            AudioPlaybackMediators.ForEach(s => s.Dispose());
            VideoCaptureMediators.ForEach(s => s.Dispose());
        }

        /// <summary>
        /// Displays capture selection panel and allows user to choose between all available 
        /// user capture devices registered within this controller.
        /// </summary>
        public SelectDevicesPanelViewModel DisplayCaptureDialog(
            string title, 
            bool showAudioDevices = true, 
            bool showVideoDevices = true, 
            string audioDeviceId = null, 
            string videoDeviceId = null)
        {
            // A false flag passes null for that list rather than an empty list, so the dialog gets
            // no device collection of that kind.
            var audioDevices = showAudioDevices ? AudioCaptureMediators : null;
            var videoDevices = showVideoDevices ? VideoCaptureMediators : null;

            // Index 0 is the fallback when the list is shown but the id is null or matches no
            // mediator.
            var audioDeviceIndex = 0;
            if (audioDevices != null)
            {
                // The id is compared with ==, which is ordinal and case-sensitive, so a
                // differently cased id falls back to index 0.
                var audioDevice = audioDevices.FirstOrDefault(m => m.Id == audioDeviceId);

                if (audioDevice != null)
                {
                    audioDeviceIndex = audioDevices.IndexOf(audioDevice);
                }
            }

            var videoDeviceIndex = 0;
            if (videoDevices != null)
            {
                var videoDevice = videoDevices.FirstOrDefault(m => m.Id == videoDeviceId);
                if (videoDevice != null)
                {
                    videoDeviceIndex = videoDevices.IndexOf(videoDevice);
                }
            }

            return Utils.DeviceDialog.CaptureDeviceSelector(title, audioDevices, videoDevices, audioDeviceIndex, videoDeviceIndex);
        }

        protected override void ClearServices()
        {
            // The collections are bound to the UI, so they are cleared on the UI thread and the
            // call waits for that to finish. Mediators and their services are disposed afterwards.
            List<AudioCaptureDeviceMediator> audioCapture = null;
            List<AudioPlaybackDeviceMediator> audioPlayback = null;
            List<VideoCaptureDeviceMediator> videoCapture = null;
            this.DispatchOnUiThreadSync(() =>
            {
                audioCapture = AudioCaptureMediators.ToList();
                audioPlayback = AudioPlaybackMediators.ToList();
                videoCapture = VideoCaptureMediators.ToList();
                AudioCaptureMediators.Clear();
                AudioPlaybackMediators.Clear();
                VideoCaptureMediators.Clear();
            });

            audioCapture.ForEach(m => { m.Service.Dispose(); m.Dispose(); });
            audioPlayback.ForEach(m => { m.Service.Dispose(); m.Dispose(); });
            videoCapture.ForEach(m => { m.Service.Dispose(); m.Dispose(); });
        }

        protected void FailIfDisposed()
        {
        }


        /// <summary>
        /// Adds audio capture device to the list of supported devices.
        /// </summary>
        /// <param name="deviceId"></param>
        private void AddAudioCaptureDevice(string deviceId)
        {
            // The service is started with its settings and device id before any mediator exists;
            // binding it comes later in AddDevice.
            var service = CreateService<AudioCaptureDeviceClientService, IAudioCaptureDeviceService>(deviceId);
            AddDevice<AudioCaptureDeviceMediator, AudioCaptureDeviceClientService, AudioCaptureDeviceViewModel>(service, AudioCaptureMediators);
        }

        /// <summary>
        /// Adds audio playback device to the list of supported devices.
        /// </summary>
        /// <param name="deviceId"></param>
        private void AddAudioPlaybackDevice(string deviceId)
        {
            var service = CreateService<AudioPlaybackDeviceClientService, IAudioPlaybackDeviceService>(deviceId);
            AddDevice<AudioPlaybackDeviceMediator, AudioPlaybackDeviceClientService, DeviceViewModel>(service, AudioPlaybackMediators);
        }

        /// <summary>
        /// Adds video capture device to the list of supported devices.
        /// </summary>
        /// <param name="deviceId"></param>
        private void AddVideoCaptureDevice(string deviceId)
        {
            var service = CreateService<VideoCaptureDeviceClientService, IVideoDeviceService>(deviceId);
            AddDevice<VideoCaptureDeviceMediator, VideoCaptureDeviceClientService, VideoCaptureDeviceViewModel>(service, VideoCaptureMediators);
        }

        /// <summary>
        /// Removes audio capture device from the list of supported devices and does clean up.
        /// </summary>
        /// <param name="deviceId"></param>
        private void RemoveAudioCaptureDevice(string deviceId)
        {
            RemoveDevice<AudioCaptureDeviceViewModel, AudioCaptureDeviceMediator, 
                         AudioCaptureDeviceClientService>(deviceId, AudioCaptureMediators);
        }

        /// <summary>
        /// Removes audio playback device from the list of supported devices and does clean up.
        /// </summary>
        /// <param name="deviceId"></param>
        private void RemoveAudioPlaybackDevice(string deviceId)
        {
            RemoveDevice<DeviceViewModel, AudioPlaybackDeviceMediator, 
                         AudioPlaybackDeviceClientService>(deviceId, AudioPlaybackMediators);
        }

        /// <summary>
        /// Removes video capture device from the list of supported devices and does clean up.
        /// </summary>
        /// <param name="deviceId"></param>
        private void RemoveVideoCaptureDevice(string deviceId)
        {
            RemoveDevice<VideoCaptureDeviceViewModel, VideoCaptureDeviceMediator, 
                         VideoCaptureDeviceClientService>(deviceId, VideoCaptureMediators);
        }

        /// <summary>
        /// Adds device to collection of mediators managing devices.
        /// </summary>
        /// <param name="deviceService"></param>
        /// <param name="mediators"></param>
        private void AddDevice<TMediator, TService, TViewModel>(
            TService deviceService, ICollection<TMediator> mediators) where TMediator : DeviceServiceMediator<TService, TViewModel>, new()
                                                                      where TService : class, IIdentityService, IDisposable
                                                                      where TViewModel : DeviceViewModel, new()
        {
            // This call currently does nothing, since FailIfDisposed has an empty body.
            FailIfDisposed();

            if (deviceService == null)
            {
                throw new ArgumentNullException(typeof(TService).Name);
            }

            var viewModel = default(TViewModel);
            // The view model is built on the UI thread because it is a WPF object; the synchronous
            // dispatch makes it ready before the next line reads it.
            this.DispatchOnUiThreadSync(() => { viewModel = new TViewModel(); });

            // Initialize runs before BindDevice and outside the try, so an exception from it is
            // not caught here and the service is not disposed.
            var deviceMediator = new TMediator { ViewModel = viewModel, Service = deviceService };
            deviceMediator.Logger = Logger.GetLogger(deviceMediator);
            deviceMediator.Initialize();

            try
            {
                // If binding fails, the service is disposed and the mediator is never added, so
                // the device stays absent until it is announced again.
                deviceMediator.BindDevice();
            }
            catch (Exception error)
            {
                Logger.LogMessage("Cannot bind device", LogMessageType.ERROR, error);
                try
                {
                    deviceService.Dispose();
                }
                catch (Exception disposeError)
                {
                    Logger.LogMessage("Cannot dispose deviceservice", LogMessageType.ERROR, disposeError);
                }
                return;
            }

            // The mediator is added only after a successful bind, so the list never holds a
            // mediator whose Id has not been set.
            this.DispatchOnUiThreadSync(() =>
            {
                mediators.Add(deviceMediator);
            });
        }

        /// <summary>
        /// Removes device from collection and does clean up.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="mediators"></param>
        private void RemoveDevice<TViewModel, TMediator, TService>(string deviceId, ObservableCollection<TMediator> mediators)
                                                                  where TViewModel : DeviceViewModel 
                                                                  where TMediator : DeviceServiceMediator<TService, TViewModel>
                                                                  where TService : IIdentityService, IDisposable
        {
            FailIfDisposed();

            // An empty id is rejected with ArgumentNullException, the same as a null id.
            if (string.IsNullOrEmpty(deviceId))
            {
                throw new ArgumentNullException("deviceId");
            }

            // An unknown id, such as a device that failed to bind, is ignored without error.
            var mediator = mediators.FirstOrDefault(m => string.Equals(m.Id, deviceId, StringComparison.Ordinal));
            if (mediator == null)
            {
                return;
            }

            // The mediator leaves the UI collection before its service is released, so the UI
            // stops using it first.
            this.DispatchOnUiThreadSync(() =>
            {
                mediators.Remove(mediator);
            });

            // The service is disposed here and then again inside mediator.Dispose for the shown
            // subclasses; a second Dispose call must be harmless.
            mediator.Service.Dispose();
            mediator.Dispose();
        }

        private TService CreateService<TService, TContract>(string deviceId) where TService : WcfClientProxyBase<TContract>, new()
                                                                              where TContract : class, IWcfService
        {
            var service = new TService();
            service.Logger = Logger.GetLogger(service);
            service.StartUp(Settings, deviceId);

            return service;
        }
    }
}
