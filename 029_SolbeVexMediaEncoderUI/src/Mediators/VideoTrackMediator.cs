/*
 * Connects a video track's view model to a video capture device mediator. AttachDevice looks up
 * the mediator by device id, subscribes to its view model's PropertyChanged and registers sample
 * gathering. DetachDevice removes both again. While attached, each "VideoSample" change on the
 * device view model is copied into the track's VideoSample. Unlike the audio mediator, the copy is
 * made directly on the thread that raised the notification, and there is no Dispose override.
 */
using System.ComponentModel;
using MediaUI.Mediators;
using MediaUI.ViewModels;
using MediaUI.Wcf;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Observer;
using SolbeVex.MediaEncoder.UI.ViewModels.Tracks;

namespace SolbeVex.MediaEncoder.UI.Mediators
{
    public class VideoTrackMediator : TrackMediator
    {
        /// <summary>
        /// Must match the property name the device view model raises for new frames.
        /// </summary>
        private const string VIDEO_SAMPLE_PROP = "VideoSample";
        private VideoCaptureDeviceMediator videoCaptureDeviceMediator; 

        #region Properties

        public override bool IsAudio
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Casts the base ViewModel, so it fails if a non-video track view model was assigned.
        /// </summary>
        private VideoTrackViewModel VideoTrackViewModel
        {
            get
            {
                return (VideoTrackViewModel)ViewModel;
            }
        }

        private void OnDeviceViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == VIDEO_SAMPLE_PROP)
            {
                // Assigned without UI-thread dispatch, on whichever thread raised PropertyChanged.
                VideoTrackViewModel.VideoSample = videoCaptureDeviceMediator.ViewModel.VideoSample;
            }
        }

        #endregion

        #region Overrides of TrackMediator

        protected override string NoDeviceMessage
        {
            get { return "No video device found"; }
        }

        /// <summary>
        /// The field is null when no device mediator was ever found, so there is nothing to
        /// unsubscribe.
        /// </summary>
        protected override void DetachDevice()
        {
            if (videoCaptureDeviceMediator == null)
            {
                return;
            }

            videoCaptureDeviceMediator.ViewModel.PropertyChanged -= OnDeviceViewModelPropertyChanged;
            videoCaptureDeviceMediator.UnRegisterSampleGathering();
        }

        protected override bool AttachDevice(string deviceId)
        {
            // A null id is logged and reported as failure; the base then stays unattached and
            // retries on the next Update.
            if (deviceId == null)
            {
                Logger.LogMessage("Cannot attach video device, device id is null.", LogMessageType.Error);
                return false;
            }

            videoCaptureDeviceMediator = DeviceMediators.GetVideoCaptureDeviceMediator(deviceId);

            if (videoCaptureDeviceMediator == null)
            {
                Logger.LogMessage("Cannot find video capture device mediator for device '{0}'.", LogMessageType.Error, deviceId);
                return false;
            }

            videoCaptureDeviceMediator.ViewModel.PropertyChanged += OnDeviceViewModelPropertyChanged;
            videoCaptureDeviceMediator.RegisterSampleGathering();

            return true;
        }


        #endregion
    }
}
