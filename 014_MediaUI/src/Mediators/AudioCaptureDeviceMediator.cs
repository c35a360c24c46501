/*
 * Connects an audio capture device's client service to its view model. BindDevice copies identity
 * and presets and subscribes to the view model's change events. StartSampleGathering starts peak
 * updates and builds tables of the service's 16-bit formats by channel count, which drive the
 * channel and sample-rate lists. A channel or rate choice resolves to one format that is sent to
 * the service off the UI thread. StartDeviceSync runs SyncSettings at once, and each run re-arms a
 * one-shot timer for one second later, so sync runs never overlap.
 */
using MediaCommon.Audio;
using MediaCommon.Events;
using MediaCommon.Wcf;
using MediaUI.ViewModels;
using MediaUI.Wcf;
using SolbeVex.Common.Events;
using SolbeVex.Common.UI.WindowControl;
using SolbeVex.Common.Wcf.Proxies;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;

namespace MediaUI.Mediators
{
    public class AudioCaptureDeviceMediator :
        DeviceServiceMediator<AudioCaptureDeviceClientService, AudioCaptureDeviceViewModel>
    {
        /// <summary>
        /// Set only at the end of Dispose; most handlers and the gathering methods return early
        /// once it is true.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// One-shot timer: null while sync is stopped, and SyncSettings re-arms it only when it is
        /// non-null.
        /// </summary>
        private Timer syncTimer;
        /// <summary>
        /// The service's 16-bit formats grouped by channel count, rebuilt on each UpdateFormats
        /// call.
        /// </summary>
        private Dictionary<int, List<AudioFormat>> formatsByChannels;
        /// <summary>
        /// Used as a set of every sample rate among the 16-bit formats; the stored value is always
        /// true.
        /// </summary>
        private Dictionary<int, bool> distinctSampleRates;
        private List<AudioFormat> audioFormats;
        /// <summary>
        /// Holds the service's current format after UpdateFormats, or the format
        /// UpdateSelectedFormat last picked.
        /// </summary>
        private AudioFormat selectedFormat;

        #region DeviceServiceMediator<AudioCaptureDeviceClientService> Methods

        /// <summary>
        /// Throws InvalidOperationException unless the service exists and is initialized. Presets
        /// are appended to whatever the view model already holds.
        /// </summary>
        public override void BindDevice()
        {
            if (Service == null) throw new InvalidOperationException("Service is null");
            if (!Service.IsInitialized) throw new InvalidOperationException("Service is not initialized");

            ViewModel.ID = Service.Id;
            ViewModel.Name = Service.Name;
            ViewModel.SelectedChannelsChanged += OnSelectedChannelsChanged;
            ViewModel.SelectedSampleRateChanged += OnSelectedSampleRateChanged;
            ViewModel.OmniaEnabledChanged += OnOmniaEnabledChanged;
            ViewModel.OmniaSelectedPresetChanged += OnOmniaSelectedPresetChanged;
            ViewModel.ResetCaptureDeviceSettings += this.OnResetCaptureDeviceSettings;
            Service.OmniaPresets.ForEach(ViewModel.OmniaPresets.Add);
        }

        public void StartDeviceSync()
        {
            // A due time of zero and an infinite period fire SyncSettings once, right away, on a
            // pool thread; repeat runs come only from SyncSettings re-arming the timer.
            syncTimer = new Timer(SyncSettings, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(-1));
        }

        public void StopDeviceSync()
        {
            // Disarming and then nulling the field also stops a callback already in progress from
            // re-arming, because SyncSettings checks for null.
            syncTimer.Change(TimeSpan.FromMilliseconds(-1), TimeSpan.FromMilliseconds(-1));
            syncTimer.Dispose();
            syncTimer = null;
        }

        /// <summary>
        /// StopSampleGathering runs before disposed is set because it returns early once the flag
        /// is true.
        /// </summary>
        public override void Dispose()
        {
            if (disposed) return;

            ViewModel.ResetCaptureDeviceSettings -= this.OnResetCaptureDeviceSettings;
            ViewModel.Dispose();
            StopSampleGathering();
            ((WcfClientProxyBaseCore<IAudioCaptureDeviceService>)Service).Dispose();
            disposed = true;
        }

        protected override void StartSampleGathering()
        {
            if (disposed) return;

            // The peak handler is attached before registering so peaks raised after registration
            // reach it.
            Service.PeakSampled += OnServicePeakSampled;
            Service.RegisterSampleGathering();

            UpdateFormats();
        }

        protected override void StopSampleGathering()
        {
            if (disposed) return;

            // Service can be null here, so the unsubscribe and unregister calls are guarded.
            if (Service != null)
            {
                Service.PeakSampled -= OnServicePeakSampled;
                Service.UnRegisterSampleGathering();
            }
        }

        #endregion

        #region OmniaSettings

        private void OnSelectedSampleRateChanged(object sender, EventArgs<int> e)
        {
            // UpdateSelectedFormat indexes formatsByChannels by the selected channel count, so
            // nothing happens until a count is chosen.
            if (ViewModel.SelectedChannels == 0) return;
         
            UpdateSelectedFormat();
        }

        private void OnSelectedChannelsChanged(object sender, EventArgs<int> e)
        {
            // The rate list is rebuilt for the new channel count first, so the closest-rate search
            // below only sees rates that exist for that count. The chosen format's rate is then
            // pushed back to the view model.
            UpdateSampleRates();
            if (ViewModel.SelectedSampleRate == 0) return;

            UpdateSelectedFormat();
            UpdateSelectedSampleRate();
        }

        private void OnOmniaSelectedPresetChanged(object sender, EventArgs<string> e)
        {
            // BeginInvoke runs the service setter on a pool thread, so the UI thread does not wait
            // on the service call.
            new Action(() => { Service.OmniaSelectedPreset = ViewModel.OmniaSelectedPreset; })
                .BeginInvoke(null, null);
        }

        private void OnOmniaEnabledChanged(object sender, EventArgs<bool> e)
        {
            new Action(() => { Service.OmniaEnabled = ViewModel.OmniaEnabled; }).BeginInvoke(null, null);
        }

        private void UpdateSelectedFormat()
        {
            var sampleRates = ViewModel.SampleRates.ToList();
            int closestSampleRate = 0;
            // Picks the listed rate nearest the selected one. With rates 22050, 44100 and 48000
            // and 44000 selected, the starting value 0 is off by 44000, 22050 is off by 21950,
            // 44100 is off by 100 and wins, and 48000 is off by 4000. Because the test is strict,
            // a tie keeps the earlier, lower rate.
            foreach (int rate in sampleRates)
            {
                if (Math.Abs(rate - ViewModel.SelectedSampleRate) < Math.Abs(closestSampleRate - ViewModel.SelectedSampleRate))
                {
                    closestSampleRate = rate;
                }
            }

            // Find returns null if no format under this channel count has that rate.
            selectedFormat = formatsByChannels[ViewModel.SelectedChannels].Find(f => f.Sampling == closestSampleRate);

            // The lambda reads the field when it runs, so a newer selection made before then is
            // the one sent.
            ThreadPool.QueueUserWorkItem(o => { Service.SelectedInputFormat = selectedFormat; });
        }

        private void UpdateFormats()
        {
            audioFormats = Service.InputFormatList;
            formatsByChannels = new Dictionary<int, List<AudioFormat>>();
            distinctSampleRates = new Dictionary<int, bool>();

            foreach (AudioFormat f in audioFormats)
            {
                // Formats of any other bit depth never reach the channel or rate lists.
                if (f.Bits != 16) continue;

                if (!formatsByChannels.ContainsKey(f.Channels))
                {
                    formatsByChannels.Add(f.Channels, new List<AudioFormat>());
                }
                formatsByChannels[f.Channels].Add(f);

                if (!distinctSampleRates.ContainsKey(f.Sampling))
                {
                    distinctSampleRates.Add(f.Sampling, true);
                }
            }
            // Seeds the selection with the service's current format, so the UI opens showing it.
            selectedFormat = Service.SelectedInputFormat;
            // UpdateUiFormats changes view-model collections, so it runs on the UI thread, and
            // this call waits for it to finish.
            DispatchOnUiThreadSync(UpdateUiFormats);
        }

        private void UpdateUiFormats()
        {
            // Selected channels must be set before UpdateSampleRates, which filters the rates by
            // that count.
            UpdateChannels();
            UpdateSelectedChannels();
            UpdateSelectedSampleRate();
            UpdateSampleRates();
        }

        private void UpdateChannels()
        {
            var channels = formatsByChannels.Keys.ToList();
            channels.Sort();
            ViewModel.Channels.Clear();
            channels.ForEach(ViewModel.Channels.Add);
        }

        private void UpdateSampleRates()
        {
            List<int> sampleRates;
            // A count with no entry, such as 0 before anything is chosen, falls back to every
            // distinct rate.
            if (formatsByChannels.ContainsKey(ViewModel.SelectedChannels))
            {
                sampleRates = formatsByChannels[ViewModel.SelectedChannels].Select(format => format.Sampling).ToList();
            }
            else
            {
                sampleRates = distinctSampleRates.Keys.ToList();
            }

            sampleRates.Sort();
            ViewModel.SampleRates.Clear();
            sampleRates.ForEach(ViewModel.SampleRates.Add);
        }

        private void UpdateSelectedChannels()
        {
            if (selectedFormat == null) return;

            ViewModel.SetSelectedChannels(selectedFormat.Channels);
        }

        private void UpdateSelectedSampleRate()
        {
            if (selectedFormat == null) return;

            ViewModel.SetSelectedSampleRate(selectedFormat.Sampling);
        }

        #endregion

        private void OnThrottledPeakSampled(object s, AudioSampleEventArgs e)
        {
            if (disposed) return;
            DispatchOnUiThreadSync(() => { ViewModel.OutputSample = e.Sample; });
        }

        private void OnResetCaptureDeviceSettings(object sender, EventArgs eventArgs)
        {
            // Lets the service restore its defaults, then syncs at once so the UI shows them. This
            // also re-arms the timer if sync is running.
            if (this.disposed) return;

            this.Service.SetDefaultCaptureSettings();
            this.SyncSettings(null);
        }

        #region Private methods

        private void OnServicePeakSampled(object sender, AudioSamplesEventArgs e)
        {
            // Ignores null or empty sample sets; only the first sample is shown.
            if (disposed || e == null || e.Samples.Length == 0 || e.Samples[0] == null) return;
            // Dispatched asynchronously so the thread raising peaks does not wait for the UI.
            DispatchOnUiThreadAsync(() => { ViewModel.OutputSample = e.Samples[0]; });
        }


        private void SyncSettings(object o)
        {
            if (disposed) return;

            var settings = Service.CaptureSettings;
            // Returning here skips the re-arm step below, so no further timed sync is scheduled.
            if (settings == null) return;

            // SyncCaptureSettings merges the view models and the settings both ways, so it must
            // finish before the merged settings are written back to the service.
            DispatchOnUiThreadSync(() => { SyncCaptureSettings(settings); });

            Service.CaptureSettings = settings;
            UpdateOmniaSettings();

            if (!disposed && syncTimer != null)
            {
                // The next run is scheduled only after this one completes, one second from now,
                // unless sync was stopped or the mediator was disposed.
                syncTimer.Change(TimeSpan.FromSeconds(1), TimeSpan.FromMilliseconds(-1));
            }
        }

        private void UpdateOmniaSettings()
        {
            ViewModel.OmniaAvailable = this.Service.OmniaAvailable;
            ViewModel.SetOmniaEnabled(this.Service.OmniaEnabled);
            ViewModel.SetOmniaSelectedPreset(this.Service.OmniaSelectedPreset);
        }

        private void SyncCaptureSettings(AudioCaptureSettings settings)
        {
            // The master line has its own view model and is not in the line list.
            SyncLineModels(ViewModel.MasterMixerControlViewModel, settings.Master);

            foreach (AudioLineCaptureSettings lineSettings in settings.Lines)
            {
                // Lines are matched by Id; a line with no matching view model gets a new one that
                // is added to the list.
                var vm = ViewModel.MixerControlViewModels.FirstOrDefault(model => model.Id == lineSettings.Id);
                if (vm == null)
                {
                    vm = new AudioDeviceSettingsViewModel();
                    SyncLineModels(vm, lineSettings);
                    ViewModel.MixerControlViewModels.Add(vm);
                }
                else
                {
                    SyncLineModels(vm, lineSettings);
                }
            }

            // Finally we remove the unnecessary mixer control view models
            for (int i = ViewModel.MixerControlViewModels.Count - 1; i >= 0; i--)
            {
                // Walking backwards keeps the indexes of unvisited items valid after RemoveAt. An
                // entry is removed when no line in the settings has its Id.
                if (settings.Lines.All(line => line.Id != ViewModel.MixerControlViewModels[i].Id))
                {
                    ViewModel.MixerControlViewModels.RemoveAt(i);
                }
            }
        }

        private void SyncLineModels(AudioDeviceSettingsViewModel viewModel, AudioLineCaptureSettings serviceModel)
        {
            // Capability flags and names always come from the service; only values merge in both
            // directions.
            viewModel.Id = serviceModel.Id;
            viewModel.AudioLineName = serviceModel.Name;

            // Balance support follows the service's pan flag.
            viewModel.BalanceSupported = serviceModel.PanSupported;
            viewModel.VolumeSupported = serviceModel.VolumeSupported;
            // Treble and bass ranges are fixed at 0 to 1, whatever the service reports.
            viewModel.TrebleMinimum = 0;
            viewModel.TrebleMaximum = 1;
            viewModel.TrebleSupported = serviceModel.TrebleSupported;
            viewModel.BassMinimum = 0;
            viewModel.BassMaximum = 1;
            viewModel.BassSupported = serviceModel.BassSupported;
            viewModel.MonoSupported = serviceModel.MonoSupported;
            viewModel.LoudSupported = serviceModel.LoudnessSupported;

            // A value the user changed since the last sync is kept, and every other value takes
            // the service's. If only Volume was moved, the new volume survives and is sent to the
            // service, while Bass is overwritten by the service value.
            if (!viewModel.EnableChanged) { viewModel.Enabled = serviceModel.Enable; }
            if (!viewModel.BalanceChanged) { viewModel.Balance = serviceModel.Pan; }
            if (!viewModel.VolumeChanged) { viewModel.Volume = serviceModel.Volume; }
            if (!viewModel.BassChanged) { viewModel.Bass = serviceModel.Bass; }
            if (!viewModel.MonoChanged) { viewModel.Mono = serviceModel.Mono; }
            if (!viewModel.LoudChanged) { viewModel.Loud = serviceModel.Loudness; }

            // The merged values are written into the settings object that SyncSettings returns to
            // the service.
            serviceModel.Enable = viewModel.Enabled;
            serviceModel.Pan = viewModel.Balance;
            serviceModel.Volume = viewModel.Volume;
            serviceModel.Bass = viewModel.Bass;
            serviceModel.Mono = viewModel.Mono;
            serviceModel.Loudness = viewModel.Loud;

            // Clearing the change flags lets the next sync take service values again unless the
            // user edits once more.
            viewModel.ClearChanges();
        }

        #endregion
    }
}
