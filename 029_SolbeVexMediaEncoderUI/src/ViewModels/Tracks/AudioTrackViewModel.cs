/*
 * Audio track view model that adds a VU meter and a stored audio sample to the shared track
 * properties. Each assigned sample is copied into a new list on the meter's view model. The meter
 * is hidden whenever NoDevice is true. Dispose only marks the object as disposed.
 */
using System;
using SolbeVex.Common.Events;
using System.Collections.Generic;
using System.Windows;
using MediaUI.ViewModels.VuMeter;

namespace SolbeVex.MediaEncoder.UI.ViewModels.Tracks
{
    public class AudioTrackViewModel : TrackViewModel, IDisposable
    {
        private const string AUDIO_SAMPLE_PROP = "AudioSample";
        private const string VU_METER_VISIBILITY_PROP = "VuMeterVisibility";

        private Visibility vuMeterVisibility;
        private VuMeterViewModel vuMeterViewModel;
        private IEnumerable<int> audioSample;
        private bool disposed;


        public AudioTrackViewModel()
        {
            // Created in the constructor so the AudioSample setter always has a meter to feed.
            VuMeterViewModel = new VuMeterViewModel();
        }

        public Visibility VuMeterVisibility
        {
            get
            {
                return vuMeterVisibility;
            }
            set
            {
                if (vuMeterVisibility == value)
                {
                    return;
                }

                vuMeterVisibility = value;
                RaisePropertyChanged(VU_METER_VISIBILITY_PROP);
            }
        }

        public VuMeterViewModel VuMeterViewModel
        {
            get
            {
                return vuMeterViewModel;
            }
            private set
            {
                if (vuMeterViewModel == value)
                {
                    return;
                }

                vuMeterViewModel = value;
                RaisePropertyChanged("VuMeterViewModel");
            }
        }

        public IEnumerable<int> AudioSample
        {
            get
            {
                // Before any sample is set, a new two-element array of zeros is returned on every
                // read.
                return audioSample ?? new int[2];
            }
            set
            {
                audioSample = value;
                // The List constructor copies the values, so the meter keeps its own snapshot. A
                // null value throws ArgumentNullException here, after the field has already been
                // assigned.
                VuMeterViewModel.Sample = new List<int>(value);
                RaisePropertyChanged(AUDIO_SAMPLE_PROP);
            }
        }

        protected override void UpdateNoDevice()
        {
            // Hidden rather than collapsed, so the meter keeps its layout space while no device is
            // present.
            VuMeterVisibility = NoDevice ? Visibility.Hidden : Visibility.Visible;
        }

        private void OnChannelsCountChanged(object sender, EventArgs<int> e)
        {
            ChannelsCountChanged(sender, e);
        }

        public event EventHandler<EventArgs<int>> ChannelsCountChanged = delegate { };

#region Standard Implementation of the IDisposable pattern

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only sets the flag; there are no resources to release.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
        }

#endregion

    }
}
