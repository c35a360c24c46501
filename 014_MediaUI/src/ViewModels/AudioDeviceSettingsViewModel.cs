/*
 * Each value setter ignores a value equal to the stored one; otherwise it stores the value, raises
 * its *Changed flag and then PropertyChanged. The flags stay raised until ClearChanges lowers all
 * of them at once. The support and range properties are plain auto-properties that raise no
 * PropertyChanged, so a change to them after a view has bound is not shown.
 */
using SolbeVex.Common.Observer;

namespace MediaUI.ViewModels
{
    /// <summary>
    /// One mixer line of a capture device (or its master). The value setters mark the value as
    /// changed by the user, so the device sync keeps it over the device's own until ClearChanges.
    /// </summary>
    public class AudioDeviceSettingsViewModel : PropertyChangedNotifier
    {
        private bool enabled;
        private double balance;
        private double volume;
        private double bass;
        private bool mono;
        private bool loud;

        public string Id { get; set; }
        public string AudioLineName { get; set; }

        public bool BalanceSupported { get; set; }
        public bool VolumeSupported { get; set; }
        public bool TrebleSupported { get; set; }
        public double TrebleMinimum { get; set; }
        public double TrebleMaximum { get; set; }
        public bool BassSupported { get; set; }
        public double BassMinimum { get; set; }
        public double BassMaximum { get; set; }
        public bool MonoSupported { get; set; }
        public bool LoudSupported { get; set; }

        /// <summary>
        /// Raised only by the value setters below and lowered only by ClearChanges.
        /// </summary>
        public bool EnableChanged { get; private set; }
        public bool BalanceChanged { get; private set; }
        public bool VolumeChanged { get; private set; }
        public bool BassChanged { get; private set; }
        public bool MonoChanged { get; private set; }
        public bool LoudChanged { get; private set; }

        public bool Enabled
        {
            get { return enabled; }
            // Setting the value already stored leaves EnableChanged as it was; setting a new value
            // raises it, and it stays raised even if the old value is set back later.
            set { if (enabled == value) return; enabled = value; EnableChanged = true; RaisePropertyChanged("Enabled"); }
        }

        public double Balance
        {
            get { return balance; }
            // Doubles are compared exactly, so a slider move of any size, such as 0.5 to 0.5001,
            // marks Balance changed.
            set { if (balance == value) return; balance = value; BalanceChanged = true; RaisePropertyChanged("Balance"); }
        }

        public double Volume
        {
            get { return volume; }
            set { if (volume == value) return; volume = value; VolumeChanged = true; RaisePropertyChanged("Volume"); }
        }

        public double Bass
        {
            get { return bass; }
            set { if (bass == value) return; bass = value; BassChanged = true; RaisePropertyChanged("Bass"); }
        }

        public bool Mono
        {
            get { return mono; }
            set { if (mono == value) return; mono = value; MonoChanged = true; RaisePropertyChanged("Mono"); }
        }

        public bool Loud
        {
            get { return loud; }
            set { if (loud == value) return; loud = value; LoudChanged = true; RaisePropertyChanged("Loud"); }
        }

        public void ClearChanges()
        {
            // Only the flags are reset; the values are kept, and none of this raises
            // PropertyChanged.
            EnableChanged = BalanceChanged = VolumeChanged = BassChanged = MonoChanged = LoudChanged = false;
        }
    }
}
