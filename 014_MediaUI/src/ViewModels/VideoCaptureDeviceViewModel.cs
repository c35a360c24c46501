/*
 * Presents a video capture device's picture controls and its format choice to a view. Each slider
 * or boolean control writes its value into one shared VideoCaptureSettings object, and that
 * object's PropertyChanged is re-raised as CaptureSettingsChanged with this view model as the
 * sender. Choosing a format by index, or moving the frame-rate slider once a format is chosen,
 * raises FormatChanged with the selected format. AppySettings copies an incoming settings object
 * into VideoCaptureSettings and the controls, and only for admin clients enables each control that
 * the settings mark as supported. Two private setters keep the format index, the format object and
 * the frame-rate slider's range in step.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using MediaCommon.Video;
using SolbeVex.Common.Events;
using ApplicationControl = SolbeVex.Common.UI.ApplicationControl;
using SolbeVex.Common.UI.ViewModels;

namespace MediaUI.ViewModels
{
    public class VideoCaptureDeviceViewModel : DeviceViewModel
    {
        /// <summary>
        /// Can be an entry of InputFormats or, when set through SelectedFormat, the caller's own
        /// object.
        /// </summary>
        private VideoFormat selectedFormat;
        private System.Windows.Media.ImageSource videoSample;
        /// <summary>
        /// Starts at 0, so on a fresh instance assigning 0 to SelectedFormatIndex returns early and
        /// leaves selectedFormat null.
        /// </summary>
        private int selectedFormatIndex;

        /// <summary>
        /// Both events start with an empty handler, so they can be raised without a null check.
        /// </summary>
        public event EventHandler<EventArgs<VideoFormat>> FormatChanged = delegate { };
        public event System.ComponentModel.PropertyChangedEventHandler CaptureSettingsChanged = delegate { };

        public VideoCaptureDeviceViewModel()
        {
            VideoCaptureSettings = new VideoCaptureSettings();
            VideoCaptureSettings.PropertyChanged +=
                (s, e) => { CaptureSettingsChanged(this, e); };
            InputFormats = new ObservableCollection<VideoFormat>();
            // Every control is created disabled; only AppySettings enables them, and only for
            // admin clients.
            BacklightCompensation = new BooleanControlViewModel() {Enabled = false};
            BacklightCompensation.ValueChanged += (s, e) => VideoCaptureSettings.BacklightCompensation = e.EventData;
            ColorEnabled = new BooleanControlViewModel() { Enabled = false };
            ColorEnabled.ValueChanged += (s, e) => VideoCaptureSettings.ColorEnable = e.EventData;
            Brightness = new SliderControlViewModel {Enabled = false, Minimum = 0, Maximum = 1};
            Brightness.ValueChanged += (s, e) => VideoCaptureSettings.Brightness = e.EventData;
            Contrast = new SliderControlViewModel {Enabled = false, Minimum = 0, Maximum = 100};
            Contrast.ValueChanged += (s, e) => VideoCaptureSettings.Contrast = e.EventData;
            Gamma = new SliderControlViewModel {Enabled = false, Minimum = 0.01, Maximum = 5};
            Gamma.ValueChanged += (s, e) => VideoCaptureSettings.Gamma = e.EventData;
            Hue = new SliderControlViewModel {Enabled = false, Minimum = -180, Maximum = 180};
            Hue.ValueChanged += (s, e) => VideoCaptureSettings.Hue = e.EventData;
            Saturation = new SliderControlViewModel {Enabled = false, Minimum = 0, Maximum = 100};
            Saturation.ValueChanged += (s, e) => VideoCaptureSettings.Saturation = e.EventData;
            Sharpness = new SliderControlViewModel {Enabled = false, Minimum = 0, Maximum = 1};
            Sharpness.ValueChanged += (s, e) => VideoCaptureSettings.Sharpness = e.EventData;
            WhiteBalance = new SliderControlViewModel {Enabled = false, Minimum = 0, Maximum = 100};
            WhiteBalance.ValueChanged += (s, e) => VideoCaptureSettings.WhiteBalance = e.EventData;
            Gain = new SliderControlViewModel {Enabled = false, Minimum = 0, Maximum = 100};
            Gain.ValueChanged += (s, e) => VideoCaptureSettings.Gain = e.EventData;
            // No Minimum or Maximum here; SetSelectedFormatIndex takes both from the chosen
            // format's MinFrameRate and MaxFrameRate.
            FrameRate = new SliderControlViewModel { Enabled = false, SmallChange = 1, LargeChange = 5 };
            // Ignored until a format is selected.
            FrameRate.ValueChanged += (s, e) =>
            {
                if (selectedFormat == null) return;
                // Writes the new rate into the selected format object itself; when that object
                // came from InputFormats, the list entry changes too.
                selectedFormat.FrameRate = e.EventData;
                FormatChanged(this, new EventArgs<VideoFormat>(selectedFormat));
            };
        }

        public ObservableCollection<VideoFormat> InputFormats { get; set; }

        /// <summary>
        /// Read from the client settings on every access; no change notification is raised for it.
        /// </summary>
        public bool IsAdmin
        {
            get { return ApplicationControl.ClientSettings.IsAdmin; }
        }

        public int SelectedFormatIndex
        {
            get { return selectedFormatIndex; }
            set
            {
                // Ignores an unchanged index and any index outside InputFormats, including the -1
                // that IndexOf returns for a missing item.
                if (selectedFormatIndex == value
                    || value < 0 || value >= InputFormats.Count) return;
                // The index is set first so the frame-rate slider's range matches the new format
                // before SetSelectedFormat assigns its rate.
                SetSelectedFormatIndex(value);
                SetSelectedFormat(InputFormats[value]);
                FormatChanged(this, new EventArgs<VideoFormat>(selectedFormat));
            }
        }

        /// <summary>
        /// Unlike SelectedFormatIndex, this setter does not raise FormatChanged.
        /// </summary>
        public VideoFormat SelectedFormat
        {
            get { return selectedFormat; }
            set
            {
                if (value == null || (selectedFormat != null && selectedFormat.Equals(value))) return;
                // Matches on Format, Width and Height only, so a 640x480 entry at 30 fps matches a
                // requested 640x480 at 15 fps.
                var newfmt = InputFormats.FirstOrDefault(
                    f =>
                        f.Format == value.Format && f.Width == value.Width && f.Height == value.Height);
                if (newfmt == null) return;
                SetSelectedFormatIndex(InputFormats.IndexOf(newfmt));
                // Stores the caller's object, not the matched list entry, so the frame rate shown
                // is the requested one.
                SetSelectedFormat(value);
            }
        }

        private void SetSelectedFormat(VideoFormat format)
        {
            selectedFormat = format;
            FrameRate.Value = selectedFormat.FrameRate;
        }

        private void SetSelectedFormatIndex(int index)
        {
            selectedFormatIndex = index;
            // Raised before the frame-rate range changes.
            RaisePropertyChanged("SelectedFormatIndex");
            FrameRate.Minimum = InputFormats[index].MinFrameRate;
            FrameRate.Maximum = InputFormats[index].MaxFrameRate;
        }

        public VideoCaptureSettings VideoCaptureSettings { get; private set; }
        public SliderControlViewModel FrameRate { get; private set; }
        public SliderControlViewModel Brightness { get; private set; }
        public SliderControlViewModel Contrast { get; private set; }
        public SliderControlViewModel Gamma { get; private set; }
        public SliderControlViewModel Hue { get; private set; }
        public SliderControlViewModel Saturation { get; private set; }
        public SliderControlViewModel Sharpness { get; private set; }
        public SliderControlViewModel WhiteBalance { get; private set; }
        public SliderControlViewModel Gain { get; private set; }
        public BooleanControlViewModel ColorEnabled { get; private set; }
        public BooleanControlViewModel BacklightCompensation { get; private set; }

        /// <summary>
        /// Raises PropertyChanged on every assignment, even when the value is unchanged.
        /// </summary>
        public System.Windows.Media.ImageSource VideoSample
        {
            get { return videoSample; }
            set
            {
                videoSample = value;
                RaisePropertyChanged("VideoSample");
            }
        }

        public void AppySettings(VideoCaptureSettings settings)
        {
            VideoCaptureSettings.ApplyChangesWithoutEvent(settings);

            // Goes through the public setter: nothing happens when the index is unchanged or
            // selectedFormat is not in InputFormats; otherwise FormatChanged is raised.
            SelectedFormatIndex = InputFormats.IndexOf(selectedFormat);
            ColorEnabled.SetValueWithoutValueChangeEvent(settings.ColorEnable);
            BacklightCompensation.SetValueWithoutValueChangeEvent(settings.BacklightCompensation);
            Brightness.SetValueWithoutValueChangeEvent(settings.Brightness);
            Contrast.SetValueWithoutValueChangeEvent(settings.Contrast);
            Gamma.SetValueWithoutValueChangeEvent(settings.Gamma);
            Hue.SetValueWithoutValueChangeEvent(settings.Hue);
            Saturation.SetValueWithoutValueChangeEvent(settings.Saturation);
            Sharpness.SetValueWithoutValueChangeEvent(settings.Sharpness);
            WhiteBalance.SetValueWithoutValueChangeEvent(settings.WhiteBalance);
            Gain.SetValueWithoutValueChangeEvent(settings.Gain);

            // Non-admin clients get the values but keep every control disabled, as created in the
            // constructor.
            if (!ApplicationControl.ClientSettings.IsAdmin) return;

            ColorEnabled.Enabled = settings.ColorEnableSupported;
            BacklightCompensation.Enabled = settings.BacklightCompensationSupported;
            Brightness.Enabled = settings.BrightnessSupported;
            Contrast.Enabled = settings.ContrastSupported;
            Gamma.Enabled = settings.GammaSupported;
            Hue.Enabled = settings.HueSupported;
            Saturation.Enabled = settings.SaturationSupported;
            Sharpness.Enabled = settings.SharpnessSupported;
            WhiteBalance.Enabled = settings.WhiteBalanceSupported;
            Gain.Enabled = settings.GainSupported;
            // Frame rate is enabled for admins without any supported flag.
            FrameRate.Enabled = true;
        }
    }
}
