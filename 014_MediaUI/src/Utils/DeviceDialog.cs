using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using MediaUI.Mediators;
using MediaUI.UserControls;
using MediaUI.ViewModels;
using SolbeVex.Common.AppFramework;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.UI.ApplicationControl;
using SolbeVex.Common.UI.UserControls;
using SolbeVex.Common.UI.ViewModels;

namespace MediaUI.Utils
{
    /// <summary>
    /// The device dialogs, shown modally on the calling (UI) thread.
    /// </summary>
    public static class DeviceDialog
    {
        /// <summary>
        /// Lets the user pick a capture device of each kind given (a null list is not offered).
        /// The returned view model holds the choice; its DialogResult is true only when the user
        /// confirmed, which needs an administrator and a changed selection.
        /// </summary>
        public static SelectDevicesPanelViewModel CaptureDeviceSelector(
            string title,
            ObservableCollection<AudioCaptureDeviceMediator> audioDevices,
            ObservableCollection<VideoCaptureDeviceMediator> videoDevices,
            int audioDeviceIndex,
            int videoDeviceIndex)
        {
            var viewModel = new SelectDevicesPanelViewModel
            {
                AudioCaptureDevices = audioDevices,
                VideoCaptureDevices = videoDevices,
                SelectedAudioDeviceIndex = audioDeviceIndex,
                SelectedVideoDeviceIndex = videoDeviceIndex
            };
            // Set after the preselection, so only the user's own change enables confirming.
            viewModel.IsAdmin = ClientSettings.IsAdmin;

            var panel = new SelectDevicesPanel { ViewModel = viewModel };
            var window = CreateWindow(title, panel);
            panel.okButton.Click += (s, e) => { viewModel.DialogResult = true; window.Close(); };
            panel.cancelButton.Click += (s, e) => window.Close();
            window.ShowDialog();
            return viewModel;
        }

        /// <summary>
        /// Shows the device's formats, sound processor and mixer lines; while shown, its peak
        /// samples are gathered and its settings synced with the device every second.
        /// </summary>
        public static void AudioCaptureSettings(string title, AudioCaptureDeviceMediator mediator)
        {
            if (mediator == null)
            {
                return;
            }

            var window = CreateWindow(title, new AudioDeviceSettingsPanel { ViewModel = mediator.ViewModel });
            mediator.RegisterSampleGathering();
            mediator.StartDeviceSync();
            try
            {
                window.ShowDialog();
            }
            finally
            {
                mediator.StopDeviceSync();
                mediator.UnRegisterSampleGathering();
            }
        }

        /// <summary>
        /// Shows the device's preview, format, frame rate and picture controls while its samples
        /// are gathered.
        /// </summary>
        public static void VideoCaptureSettings(string title, VideoCaptureDeviceMediator mediator)
        {
            if (mediator == null)
            {
                return;
            }

            var window = CreateWindow(title, new VideoCaptureDevicePanel { ViewModel = mediator.ViewModel });
            mediator.RegisterSampleGathering();
            try
            {
                window.ShowDialog();
            }
            finally
            {
                mediator.UnRegisterSampleGathering();
            }
        }

        private static EmptyWindow CreateWindow(string title, FrameworkElement panel)
        {
            return new EmptyWindow(panel)
            {
                DataContext = new EmptyWindowViewModel(Dispatcher.CurrentDispatcher, new ExceptionHandler(new NullLogger()))
                {
                    WindowTitle = title,
                    IsMinimizeIconVisible = false,
                    IsRestoreIconVisible = false,
                    ResizeMode = ResizeMode.NoResize,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    ShowInTaskBar = false
                }
            };
        }
    }
}
