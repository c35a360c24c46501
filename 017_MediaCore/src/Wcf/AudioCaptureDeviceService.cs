/*
 * Exposes one audio capture device over WCF as a single shared instance that serves concurrent
 * calls, at a path ending in the device's Id. Most members pass straight through to the device.
 * Peak sampling is counted per client. The first RegisterSampleGathering call links device samples
 * into PeakSampler, and links its AudioSamples output into OnAudioPeakSample, which pushes each
 * peak to every registered callback channel. The last UnRegisterSampleGathering call, or Stop,
 * undoes that link. PeakSampler must be assigned before any of these three methods runs, because
 * each one dereferences it.
 */
using System.Collections.Generic;
using MediaCommon.Audio;
using MediaCommon.Wcf;
using MediaCore.Devices.Audio;
using SolbeVex.Common.Wcf.Proxies;

namespace MediaCore.Wcf
{
    [System.ServiceModel.ServiceBehavior(InstanceContextMode = System.ServiceModel.InstanceContextMode.Single, ConcurrencyMode = System.ServiceModel.ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class AudioCaptureDeviceService : DuplexWcfServerProxy<IAudioCaptureDeviceService, IAudioCaptureDeviceCallback>, IAudioCaptureDeviceService
    {
        private readonly IAudioCaptureDevice audioCaptureDevice;
        /// <summary>
        /// Callback channels of clients that asked for peak samples, guarded by the base class's
        /// syncRoot; a client that registers twice appears twice.
        /// </summary>
        private readonly List<IAudioCaptureDeviceCallback> sampleGatheringCallbacks = new List<IAudioCaptureDeviceCallback>();

        public AudioCaptureDeviceService(IAudioCaptureDevice device)
        {
            audioCaptureDevice = device;
            Service = this;
            Path = "AudioCaptureDeviceService/" + device.Id;
        }

        public AudioPeakSampler PeakSampler
        {
            get;
            set;
        }
        public string Id
        {
            get
            {
                return audioCaptureDevice.Id;
            }
        }
        public string Name
        {
            get
            {
                return audioCaptureDevice.Name;
            }
        }
        public AudioCaptureSettings CaptureSettings
        {
            get
            {
                return audioCaptureDevice.CaptureSettings;
            }
            set
            {
                audioCaptureDevice.CaptureSettings = value;
            }
        }
        public AudioFormat SelectedInputFormat
        {
            get
            {
                return audioCaptureDevice.SelectedInputFormat;
            }
            set
            {
                audioCaptureDevice.SelectedInputFormat = value;
            }
        }
        public List<AudioFormat> InputFormatList
        {
            get
            {
                return audioCaptureDevice.InputFormats;
            }
        }
        public bool OmniaAvailable
        {
            get
            {
                return audioCaptureDevice.OmniaAvailable;
            }
        }
        public bool OmniaEnabled
        {
            get
            {
                return audioCaptureDevice.OmniaEnabled;
            }
            set
            {
                audioCaptureDevice.OmniaEnabled = value;
            }
        }
        public string OmniaSelectedPreset
        {
            get
            {
                return audioCaptureDevice.OmniaSelectedPreset;
            }
            set
            {
                audioCaptureDevice.OmniaSelectedPreset = value;
            }
        }
        public List<string> OmniaPresets
        {
            get
            {
                return audioCaptureDevice.OmniaPresets;
            }
        }

        public override void Stop()
        {
            // Drops every registration before detaching the handlers, no matter how many clients
            // were registered.
            lock (syncRoot)
            {
                sampleGatheringCallbacks.Clear();
            }
            PeakSampler.AudioSamples -= OnAudioPeakSample;
            audioCaptureDevice.SampleReceived -= PeakSampler.OnAudioSample;
            base.Stop();
        }

        public void RegisterSampleGathering()
        {
            lock (syncRoot)
            {
                // The channel comes from the current operation context, so this only works inside
                // a WCF call from a duplex client.
                sampleGatheringCallbacks.Add(System.ServiceModel.OperationContext.Current.GetCallbackChannel<IAudioCaptureDeviceCallback>());

                // Only the first registration attaches the handlers; returning here inside the
                // lock keeps later callers from attaching them a second time.
                if (sampleGatheringCallbacks.Count > 1)
                {
                    return;
                }
            }

            PeakSampler.AudioSamples += OnAudioPeakSample;
            audioCaptureDevice.SampleReceived += PeakSampler.OnAudioSample;
        }

        public void UnRegisterSampleGathering()
        {
            lock (syncRoot)
            {
                var callback = System.ServiceModel.OperationContext.Current.GetCallbackChannel<IAudioCaptureDeviceCallback>();
                // Remove drops one occurrence, so a channel registered twice needs two calls
                // before the count reaches zero.
                if (sampleGatheringCallbacks.Contains(callback))
                {
                    sampleGatheringCallbacks.Remove(callback);
                }
                // The handlers stay attached while any registration remains; at a count of 0 they
                // are detached in the reverse order of attaching.
                if (sampleGatheringCallbacks.Count > 0)
                {
                    return;
                }
            }

            audioCaptureDevice.SampleReceived -= PeakSampler.OnAudioSample;
            PeakSampler.AudioSamples -= OnAudioPeakSample;
        }

        public void SetDefaultCaptureSettings()
        {
            audioCaptureDevice.SetDefaultCaptureSettings();
        }

        /// <summary>
        /// Open and Close only forward to the base class's AddCallback and RemoveCallback.
        /// </summary>
        public void Open()
        {
            AddCallback();
        }

        public void Close()
        {
            RemoveCallback();
        }
        
        /// <summary>
        /// Has no body, so a call succeeds without touching the device.
        /// </summary>
        public void CheckPulse()
        {
        }

        private void OnAudioPeakSample(object sender, MediaCommon.Events.AudioSamplesEventArgs e)
        {
            // Hands the same event arguments to each gathering callback through the base class's
            // CallbackAction.
            CallbackAction(sampleGatheringCallbacks, callback => callback.OnPeakSampleReceived(e));
        }
    }
}
