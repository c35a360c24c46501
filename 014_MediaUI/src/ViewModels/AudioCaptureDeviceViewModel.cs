/*
 * The public setters skip an unchanged value, then call the matching Set* method to store it and
 * raise PropertyChanged, and only then raise their *Changed event, so a listener reading the
 * property inside the event sees the new value. Values coming back from the device go through Set*
 * and so raise no *Changed event, which avoids sending them back again. Dispose replaces the
 * events with empty delegates, so the object stays usable afterwards without null checks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using SolbeVex.Common.Events;

namespace MediaUI.ViewModels
{
    /// <summary>
    /// An audio capture device: its format choice (channels, then sample rate), its Omnia sound
    /// processor, its mixer lines and its latest peak sample. The user's choices raise the *Changed
    /// events; the Set* methods put the device's values without raising them.
    /// </summary>
    public class AudioCaptureDeviceViewModel : DeviceViewModel, IDisposable
    {
        /// <summary>
        /// Written only through the Set* methods, or by the OutputSample and OmniaAvailable
        /// setters.
        /// </summary>
        private int selectedChannels;
        private int selectedSampleRate;
        private bool omniaAvailable;
        private bool omniaEnabled;
        private string omniaSelectedPreset;
        private List<int> outputSample;

        /// <summary>
        /// The collections are made once and have private setters, so bindings keep the same
        /// instances; they must be filled and cleared in place.
        /// </summary>
        public AudioCaptureDeviceViewModel()
        {
            Channels = new ObservableCollection<int>();
            SampleRates = new ObservableCollection<int>();
            OmniaPresets = new ObservableCollection<string>();
            MasterMixerControlViewModel = new AudioDeviceSettingsViewModel();
            MixerControlViewModels = new ObservableCollection<AudioDeviceSettingsViewModel>();
        }

        /// <summary>
        /// Starting from an empty delegate lets the setters invoke the events without a null check.
        /// </summary>
        public event EventHandler<EventArgs<int>> SelectedChannelsChanged = delegate { };
        public event EventHandler<EventArgs<int>> SelectedSampleRateChanged = delegate { };
        public event EventHandler<EventArgs<bool>> OmniaEnabledChanged = delegate { };
        public event EventHandler<EventArgs<string>> OmniaSelectedPresetChanged = delegate { };

        public ObservableCollection<int> Channels { get; private set; }
        public ObservableCollection<int> SampleRates { get; private set; }
        public ObservableCollection<string> OmniaPresets { get; private set; }
        public AudioDeviceSettingsViewModel MasterMixerControlViewModel { get; private set; }
        public ObservableCollection<AudioDeviceSettingsViewModel> MixerControlViewModels { get; private set; }

        public int SelectedChannels
        {
            get { return selectedChannels; }
            set
            {
                // Setting 2 when 2 is stored returns here, so rebinding the same value raises
                // neither PropertyChanged nor SelectedChannelsChanged.
                if (selectedChannels == value) return;
                SetSelectedChannels(value);
                SelectedChannelsChanged(this, new EventArgs<int>(value));
            }
        }

        public int SelectedSampleRate
        {
            get { return selectedSampleRate; }
            set
            {
                if (selectedSampleRate == value) return;
                SetSelectedSampleRate(value);
                SelectedSampleRateChanged(this, new EventArgs<int>(value));
            }
        }

        public bool OmniaAvailable
        {
            get { return omniaAvailable; }
            // Unlike the selectable values, this raises PropertyChanged on every set, even an
            // unchanged one, and has no *Changed event.
            set { omniaAvailable = value; RaisePropertyChanged("OmniaAvailable"); }
        }

        public bool OmniaEnabled
        {
            get { return omniaEnabled; }
            set
            {
                if (omniaEnabled == value) return;
                SetOmniaEnabled(value);
                OmniaEnabledChanged(this, new EventArgs<bool>(value));
            }
        }

        public string OmniaSelectedPreset
        {
            get { return omniaSelectedPreset; }
            set
            {
                // String == compares by value, so an equal preset string, or null over null, is
                // skipped.
                if (omniaSelectedPreset == value) return;
                SetOmniaSelectedPreset(value);
                OmniaSelectedPresetChanged(this, new EventArgs<string>(value));
            }
        }

        /// <summary>
        /// The latest peak levels, one per channel.
        /// </summary>
        public List<int> OutputSample
        {
            get { return outputSample; }
            // The list is stored as given and not copied; a change made inside it later raises
            // nothing.
            set { outputSample = value; RaisePropertyChanged("OutputSample"); }
        }

        /// <summary>
        /// The Set* methods have no equality check, so they always raise PropertyChanged.
        /// </summary>
        public void SetSelectedChannels(int channels)
        {
            selectedChannels = channels;
            RaisePropertyChanged("SelectedChannels");
        }

        public void SetSelectedSampleRate(int sampleRate)
        {
            selectedSampleRate = sampleRate;
            RaisePropertyChanged("SelectedSampleRate");
        }

        public void SetOmniaEnabled(bool enabled)
        {
            omniaEnabled = enabled;
            RaisePropertyChanged("OmniaEnabled");
        }

        public void SetOmniaSelectedPreset(string preset)
        {
            omniaSelectedPreset = preset;
            RaisePropertyChanged("OmniaSelectedPreset");
        }

        /// <summary>
        /// Lets go of the listeners of the user's choices.
        /// </summary>
        public void Dispose()
        {
            // Assigning new empty delegates drops every subscriber at once, which is possible only
            // from inside the class that declares these field-like events.
            SelectedChannelsChanged = delegate { };
            SelectedSampleRateChanged = delegate { };
            OmniaEnabledChanged = delegate { };
            OmniaSelectedPresetChanged = delegate { };
        }
    }
}
