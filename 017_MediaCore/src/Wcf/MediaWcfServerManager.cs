/*
 * Publishes each audio capture, audio playback and video capture device as its own WCF service and
 * keeps that set in step with the devices. Start starts the ServiceFinder host and creates a
 * service for every device a configured manager already lists. It then follows each manager's
 * DeviceAdded and DeviceRemoved events: a new service gets the endpoint ids, is started and is
 * registered with ServiceFinder under its type name and device id, and removal undoes those steps.
 * Stop detaches the events and stops the services. Dispose stops, then disposes the managers, the
 * finder and every service. A null manager simply skips that device kind.
 */
using System;
using System.Collections.Generic;
using SolbeVex.Common.Collections;
using SolbeVex.Common.Initialization;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Wcf.Services.ServiceFinder;
using MediaCore.Devices;
using MediaCore.Devices.Audio;
using MediaCore.Devices.Events;
using MediaCore.Devices.Video;

namespace MediaCore.Wcf
{
    public class MediaWcfServerManager : IDisposable
    {
        /// <summary>
        /// These are passed to each AudioPeakSampler as rate, samples per packet and divider, in
        /// that argument order. They are protected so a subclass can change them, which affects
        /// audio capture services created afterwards.
        /// </summary>
        protected int peakSamplingRate = 5;
        protected int peakSamplingDivider = 10;
        protected int peakSamplePerPacket = 1;

        public MediaWcfServerManager()
        {
            EndpointIds = new List<Guid>();
            AudioCaptureDeviceServices = new List<AudioCaptureDeviceService>();
            AudioPlaybackDeviceServices = new List<AudioPlaybackDeviceService>();
            VideoCaptureDeviceServices = new List<VideoCaptureDeviceService>();
            // A NullLogger default lets every method log without null checks when no logger is
            // injected.
            Logger = new NullLogger();
        }

        #region Properties

        public ILogger Logger { get; set; }

        /// <summary>
        /// Handed to each device service when that service is created. AddEnpointId appends here
        /// and to ServiceFinder.
        /// </summary>
        public List<Guid> EndpointIds { get; private set; }

        /// <summary>
        /// Checked by InitializationCheck.DependenciesSet in Start, so Start fails while this is
        /// unset.
        /// </summary>
        [RequiredProperty]
        public WcfServiceFinder ServiceFinder { get; set; }

        public IDeviceManager<IAudioCaptureDevice> AudioCaptureDeviceManager { get; set; }

        public IDeviceManager<IAudioPlaybackDevice> AudioPlaybackDeviceManager { get; set; }

        public IDeviceManager<IVideoCaptureDevice> VideoCaptureDeviceManager { get; set; }

        public List<AudioCaptureDeviceService> AudioCaptureDeviceServices { get; private set; }

        public List<AudioPlaybackDeviceService> AudioPlaybackDeviceServices { get; private set; }

        public List<VideoCaptureDeviceService> VideoCaptureDeviceServices { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Throws DependencyMissingException before anything is recorded when ServiceFinder is
        /// unset, so the list and the finder stay in agreement. This method does not pass the new
        /// id to services that already exist.
        /// </summary>
        public void AddEnpointId(Guid id)
        {
            if (ServiceFinder == null)
            {
                throw new DependencyMissingException(this, "ServiceFinder");
            }

            EndpointIds.Add(id);
            ServiceFinder.AddEndpointId(id);
        }

        /// <summary>
        /// The finder host starts before any device service is registered with it. Devices already
        /// present are added by calling the added handlers directly, and only then are the events
        /// subscribed.
        /// </summary>
        public virtual void Start()
        {
            InitializationCheck.DependenciesSet(this);

            ServiceFinder.StartServiceHost();

            if (AudioCaptureDeviceManager != null)
            {
                Logger.LogMessage("Listening for changes on AudioCaptureDeviceManager");

                AudioCaptureDeviceManager.GetDeviceList().ForEach(
                    d => OnAudioCaptureDeviceAdded(AudioCaptureDeviceManager, new DeviceEventArgs<IAudioCaptureDevice>(d)));
                AudioCaptureDeviceManager.DeviceAdded += OnAudioCaptureDeviceAdded;
                AudioCaptureDeviceManager.DeviceRemoved += OnAudioCaptureDeviceRemoved;
            }

            if (AudioPlaybackDeviceManager != null)
            {
                Logger.LogMessage("Listening for changes on AudioPlaybackDeviceManager");

                AudioPlaybackDeviceManager.GetDeviceList().ForEach(
                    d => OnAudioPlaybackDeviceAdded(AudioPlaybackDeviceManager, new DeviceEventArgs<IAudioPlaybackDevice>(d)));
                AudioPlaybackDeviceManager.DeviceAdded += OnAudioPlaybackDeviceAdded;
                AudioPlaybackDeviceManager.DeviceRemoved += OnAudioPlaybackDeviceRemoved;
            }

            if (VideoCaptureDeviceManager != null)
            {
                Logger.LogMessage("Listening for changes on VideoCaptureDeviceManager");

                VideoCaptureDeviceManager.GetDeviceList().ForEach(
                    d => OnVideoCaptureDeviceAdded(VideoCaptureDeviceManager, new DeviceEventArgs<IVideoCaptureDevice>(d)));
                VideoCaptureDeviceManager.DeviceAdded += OnVideoCaptureDeviceAdded;
                VideoCaptureDeviceManager.DeviceRemoved += OnVideoCaptureDeviceRemoved;
            }
        }

        /// <summary>
        /// Services are stopped but remain in their lists, so Dispose can still reach them. Null
        /// managers are skipped.
        /// </summary>
        public virtual void Stop()
        {
            if (AudioCaptureDeviceManager != null)
            {
                Logger.LogMessage("Stoping the AudioCaptureDeviceService");

                AudioCaptureDeviceManager.DeviceAdded -= OnAudioCaptureDeviceAdded;
                AudioCaptureDeviceManager.DeviceRemoved -= OnAudioCaptureDeviceRemoved;

                AudioCaptureDeviceServices.ForEach(
                    host => host.Stop());
            }

            if (AudioPlaybackDeviceManager != null)
            {
                Logger.LogMessage("Stoping the AudioPlaybackDeviceServices");

                AudioPlaybackDeviceManager.DeviceAdded -= OnAudioPlaybackDeviceAdded;
                AudioPlaybackDeviceManager.DeviceRemoved -= OnAudioPlaybackDeviceRemoved;

                AudioPlaybackDeviceServices.ForEach(host => host.Stop());
            }

            if (VideoCaptureDeviceManager != null)
            {
                Logger.LogMessage("Stoping the VideoCaptureDeviceServices");

                VideoCaptureDeviceManager.DeviceAdded -= OnVideoCaptureDeviceAdded;
                VideoCaptureDeviceManager.DeviceRemoved -= OnVideoCaptureDeviceRemoved;

                VideoCaptureDeviceServices.ForEach(host => host.Stop());
            }
        }

        /// <summary>
        /// Stop runs first, which detaches the device events before the managers and services are
        /// disposed. The service lists are not cleared afterwards.
        /// </summary>
        public void Dispose()
        {
            Stop();

            Logger.LogMessage("Disposing MediaWcfServerManager");

            if (AudioCaptureDeviceManager != null)
            {
                AudioCaptureDeviceManager.Dispose();
            }

            if (AudioPlaybackDeviceManager != null)
            {
                AudioPlaybackDeviceManager.Dispose();
            }

            if (VideoCaptureDeviceManager != null)
            {
                VideoCaptureDeviceManager.Dispose();
            }

            if (ServiceFinder != null)
            {
                ServiceFinder.Dispose();
            }

            AudioPlaybackDeviceServices.ForEach(host => host.Dispose());
            VideoCaptureDeviceServices.ForEach(host => host.Dispose());
            AudioCaptureDeviceServices.ForEach(host => host.Dispose());
        }

        /// <summary>
        /// Serves both devices present at Start and later DeviceAdded events. The host is started
        /// before it is added to the list and announced, so if StartServiceHost throws, nothing is
        /// recorded or registered.
        /// </summary>
        private void OnAudioCaptureDeviceAdded(object sender, DeviceEventArgs<IAudioCaptureDevice> e)
        {
            Logger.LogMessage("Adding AudioCaptureDevice " + e.Device.Name + " [" + e.Device.Id + "]");

            var host = new AudioCaptureDeviceService(e.Device);

            host.AddEndpointIds(EndpointIds);
            host.PeakSampler = new MediaCommon.Audio.AudioPeakSampler(peakSamplingRate, peakSamplePerPacket, peakSamplingDivider);

            host.StartServiceHost();

            AudioCaptureDeviceServices.Add(host);

            ServiceFinder.AddService("AudioCaptureDeviceService", e.Device.Id);
        }

        /// <summary>
        /// Finds the service whose Id equals the device id, using ordinal comparison, and ignores
        /// an unknown device. The finder entry is removed first, then the service leaves the list
        /// and is disposed.
        /// </summary>
        private void OnAudioCaptureDeviceRemoved(object sender, DeviceEventArgs<IAudioCaptureDevice> e)
        {
            Logger.LogMessage("Removing AudioCaptureDevice " + e.Device.Name + " [" + e.Device.Id + "]");

            var host = AudioCaptureDeviceServices.Find(c => String.Equals(c.Id, e.Device.Id));

            if (host == null)
            {
                return;
            }

            ServiceFinder.RemoveService("AudioCaptureDeviceService", e.Device.Id);

            AudioCaptureDeviceServices.Remove(host);

            host.Dispose();
        }

        /// <summary>
        /// Same steps as for audio capture, but without a peak sampler.
        /// </summary>
        private void OnAudioPlaybackDeviceAdded(object sender, DeviceEventArgs<IAudioPlaybackDevice> e)   {
            Logger.LogMessage("Adding AudioPlaybackDevice " + e.Device.Name + " [" + e.Device.Id + "]");

            var host = new AudioPlaybackDeviceService(e.Device);

            host.AddEndpointIds(EndpointIds);

            host.StartServiceHost();

            AudioPlaybackDeviceServices.Add(host);

            ServiceFinder.AddService("AudioPlaybackDeviceService", e.Device.Id);
        }

        /// <summary>
        /// Same lookup and teardown order as audio capture removal.
        /// </summary>
        private void OnAudioPlaybackDeviceRemoved(object sender, DeviceEventArgs<IAudioPlaybackDevice> e)
        {
            Logger.LogMessage("Removing AudioPlaybackDevice " + e.Device.Name + " [" + e.Device.Id + "]");

            var host = AudioPlaybackDeviceServices.Find(p => String.Equals(p.Id, e.Device.Id));

            if (host == null)
            {
                return;
            }

            ServiceFinder.RemoveService("AudioPlaybackDeviceService", e.Device.Id);

            AudioPlaybackDeviceServices.Remove(host);

            host.Dispose();
        }

        /// <summary>
        /// Same steps as for audio playback, for a video capture device.
        /// </summary>
        private void OnVideoCaptureDeviceAdded(object sender, DeviceEventArgs<IVideoCaptureDevice> e)
        {
            Logger.LogMessage("Adding VideoCaptureDevice " + e.Device.Name + " [" + e.Device.Id + "]");

            var host = new VideoCaptureDeviceService(e.Device);

            host.AddEndpointIds(EndpointIds);

            host.StartServiceHost();

            VideoCaptureDeviceServices.Add(host);

            ServiceFinder.AddService("VideoCaptureDeviceService", e.Device.Id);
        }

        /// <summary>
        /// Same lookup and teardown order as the other removal handlers.
        /// </summary>
        private void OnVideoCaptureDeviceRemoved(object sender, DeviceEventArgs<IVideoCaptureDevice> e)
        {
            Logger.LogMessage("Removing VideoCaptureDevice " + e.Device.Name + " [" + e.Device.Id + "]");

            var host = VideoCaptureDeviceServices.Find(p => String.Equals(p.Id, e.Device.Id));

            if (host == null)
            {
                return;
            }

            ServiceFinder.RemoveService("VideoCaptureDeviceService", e.Device.Id);

            VideoCaptureDeviceServices.Remove(host);

            host.Dispose();
        }

        #endregion
    }
}
