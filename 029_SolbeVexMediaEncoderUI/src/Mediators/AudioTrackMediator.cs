/*
 * Connects an audio track's view model to an audio capture device mediator. AttachDevice looks up
 * the device mediator by id, subscribes to its view model's PropertyChanged and registers sample
 * gathering. DetachDevice removes both again. While attached, each "OutputSample" change on the
 * device view model is copied into AudioSample through DispatchOnUiThreadSync. Dispose runs the
 * base disposal first, which detaches the device, and then disposes the audio track view model.
 */
using System.ComponentModel;
using SolbeVex.Common.Logging;
using SolbeVex.MediaEncoder.UI.ViewModels.Tracks;
using MediaUI.ViewModels;
using MediaUI.Wcf;
using MediaUI.Mediators;
using SolbeVex.Common.Observer;

namespace SolbeVex.MediaEncoder.UI.Mediators
{
    public class AudioTrackMediator : TrackMediator
    {
        private bool disposed;
        /// <summary>
        /// Must equal the property name the device view model raises for its output sample, or
        /// OnDeviceViewModelPropertyChanged ignores every notification.
        /// </summary>
        private const string AUDIO_SAMPLE_PROP = "OutputSample";
        private AudioCaptureDeviceMediator audioCaptureDeviceMediator;

        /// <summary>
        /// Casts the base ViewModel, so it throws InvalidCastException if ViewModel was set to a
        /// non-audio track view model, and gives null when ViewModel is null.
        /// </summary>
        private AudioTrackViewModel AudioTrackViewModel
        {
            get
            {
                return (AudioTrackViewModel)ViewModel;
            }
        }


        public override bool IsAudio
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Reacts only to the output-sample property; notifications for every other property name
        /// are ignored.
        /// </summary>
        private void OnDeviceViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == AUDIO_SAMPLE_PROP)
            {
                // Reads the latest OutputSample and assigns it to AudioSample inside the delegate
                // passed to DispatchOnUiThreadSync.
                DispatchOnUiThreadSync(() => AudioTrackViewModel.AudioSample = audioCaptureDeviceMediator.ViewModel.OutputSample);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The base call runs before this class's own flag check, so the device is detached
            // even on a second call; the base keeps its own disposed flag and ignores the repeat.
            base.Dispose(disposing);
            if (disposed)
            {
                return;
            }
            disposed = true;

            // ViewModel may never have been set, in which case there is nothing to dispose.
            if (AudioTrackViewModel == null)
            {
                return;
            }

            AudioTrackViewModel.Dispose();
        }

        #region Overrides of TrackMediator

        protected override string NoDeviceMessage
        {
            get
            {
                return "No audio device found";
            }
        }

        /// <summary>
        /// The field is null when no attach ever found a device mediator, so there is no handler or
        /// registration to undo.
        /// </summary>
        protected override void DetachDevice()
        {
            if (audioCaptureDeviceMediator == null)
            {
                return;
            }

            audioCaptureDeviceMediator.ViewModel.PropertyChanged -= OnDeviceViewModelPropertyChanged;
            audioCaptureDeviceMediator.UnRegisterSampleGathering();
        }

        /// <summary>
        /// The result is stored by the base as its attached flag. Returning false leaves the track
        /// unattached, so the next Update tries again with the model's device id.
        /// </summary>
        protected override bool AttachDevice(string deviceId)
        {
            if (deviceId == null)
            {
                Logger.LogMessage("Cannot attach audio device, device id is null.", LogMessageType.Error);
                return false;
            }

            audioCaptureDeviceMediator = DeviceMediators.GetAudioCaptureDeviceMediator(deviceId);

            if (audioCaptureDeviceMediator == null)
            {
                Logger.LogMessage("Cannot find audio capture device mediator for device '{0}'.", LogMessageType.Error, deviceId);
                return false;
            }

            audioCaptureDeviceMediator.ViewModel.PropertyChanged += OnDeviceViewModelPropertyChanged;
            // The handler is subscribed before gathering is registered, so no sample notification
            // is missed between the two steps.
            audioCaptureDeviceMediator.RegisterSampleGathering();

            return true;
        }

        #endregion

    }
}
