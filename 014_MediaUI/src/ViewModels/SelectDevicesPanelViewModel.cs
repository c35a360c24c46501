/*
 * Backs a panel for picking one audio and one video capture device from two collections filled by
 * the caller, tracking each choice as an index into its collection. Changing either index sets
 * YesEnabled from IsAdmin and raises change notifications, so IsAdmin should be set before the
 * user picks. The two commands turn the current index into a mediator and pass it to DeviceDialog
 * to open that device's settings. Both indexes start at 0, so the first entry of each list is the
 * default.
 */
using MediaUI.Utils;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using SolbeVex.Common.UI.Commands;
using SolbeVex.Common.UI.WindowControl;
using MediaUI.Mediators;

namespace MediaUI.ViewModels
{   
    public class SelectDevicesPanelViewModel : BaseWindowViewModel
    {
        /// <summary>
        /// Index into AudioCaptureDevices; nothing checks it against the collection's count.
        /// </summary>
        int selectedAudioDeviceIndex = 0;
        int selectedVideoDeviceIndex = 0;

        public SelectDevicesPanelViewModel()
        {
            // Only a changed selection index sets YesEnabled after this, and only to IsAdmin's
            // value.
            YesEnabled = false;
            ShowAudioSettings = new RelayCommand(ShowAudioSettingsExecute, null);
            ShowVideoSettings = new RelayCommand(ShowVideoSettingsExecute, null);
        }

        public ICommand ShowAudioSettings { get; private set; }
        public ICommand ShowVideoSettings { get; private set; }

        public bool IsAdmin { get; set; }

        public ObservableCollection<AudioCaptureDeviceMediator> AudioCaptureDevices { get; set; }
        public ObservableCollection<VideoCaptureDeviceMediator> VideoCaptureDevices { get; set; }

        public bool AudioDevicesEnabled
        {
            get
            {
                // A null collection or one with zero devices gives false.
                return (AudioCaptureDevices != null && AudioCaptureDevices.Count > 0);
            }
        }

        public bool VideoDevicesEnabled
        {
            get 
            {
                return (VideoCaptureDevices != null && VideoCaptureDevices.Count > 0);
            }
        }

        public int SelectedAudioDeviceIndex
        {
            get
            {
                return selectedAudioDeviceIndex;
            }

            set
            {
                // Assigning the same index again returns here, so YesEnabled keeps its value and
                // no notifications fire.
                if (selectedAudioDeviceIndex == value)
                    return;

                // A non-admin who picks index 2 gets YesEnabled false; an admin gets true.
                YesEnabled = IsAdmin ? true : false;
                selectedAudioDeviceIndex = value;
                RaisePropertyChanged("SelectedAudioDeviceIndex");
                RaisePropertyChanged("OkButtonEnabled");
            }
        }

        public int SelectedVideoDeviceIndex
        {
            get
            {
                return selectedVideoDeviceIndex;
            }

            set
            {
                if (selectedVideoDeviceIndex == value)
                    return;

                YesEnabled = IsAdmin ? true : false;
                selectedVideoDeviceIndex = value;
                RaisePropertyChanged("SelectedVideoDeviceIndex");
                RaisePropertyChanged("OkButtonEnabled");
            }
        }

        public AudioCaptureDeviceMediator SelectedAudioDevice
        {
            get 
            {
                // A non-null but empty collection, or an index at or past Count, makes the indexer
                // throw ArgumentOutOfRangeException instead of returning null.
                if (AudioCaptureDevices != null)
                    return AudioCaptureDevices[selectedAudioDeviceIndex];
                else
                    return null;
            }
        }

        public VideoCaptureDeviceMediator SelectedVideoDevice
        {
            get
            {
                if (VideoCaptureDevices != null)
                    return VideoCaptureDevices[selectedVideoDeviceIndex];
                else
                    return null;
            }
        }

        private void ShowVideoSettingsExecute(object parameter)
        {
            // SelectedVideoDevice is read when the command runs, so the dialog gets the current
            // selection, or null when no collection is set.
            DeviceDialog.VideoCaptureSettings("Video Capture Settings", SelectedVideoDevice);
        }

        private void ShowAudioSettingsExecute(object parameter)
        {
            DeviceDialog.AudioCaptureSettings("Audio Capture Settings", SelectedAudioDevice);
        }

    }
}
