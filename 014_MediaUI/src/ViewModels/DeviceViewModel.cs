/*
 * Exposes a capture device's ID and name to the UI and turns its reset command into a
 * ResetCaptureDeviceSettings event, so whatever holds the view model carries out the actual reset.
 */
using System;
using System.Windows.Input;
using SolbeVex.Common.Observer;
using SolbeVex.Common.UI.Commands;

namespace MediaUI.ViewModels
{
    public class DeviceViewModel : PropertyChangedNotifier
    {
        #region Methods

        public DeviceViewModel()
        {
            ResetSettingsCommand = new RelayCommand(DispatchResetCaptureDeviceSettings, null);
        }
        protected void DispatchResetCaptureDeviceSettings(object obj)
        {
            this.ResetCaptureDeviceSettings(this, EventArgs.Empty);
        }

        #endregion

        #region Properties

        public string ID { get; set; }

        public string Name { get; set; }

        public ICommand ResetSettingsCommand { get; private set; }

        #endregion

        #region Events

        /// <summary>
        /// Starting with an empty delegate lets the command raise the event with no subscriber
        /// attached and no null check.
        /// </summary>
        public event EventHandler ResetCaptureDeviceSettings = delegate { };

        #endregion
    }
}
