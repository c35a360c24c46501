using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace MediaCommon.Video
{
    /// <summary>
    /// The picture settings of a capture device, each with whether the device supports it.
    /// Setting a value that differs from the current one marks it changed and raises
    /// PropertyChanged; the changed marks cross WCF with the values, so ApplyChangesWithoutEvent
    /// takes over only what a client changed.
    /// </summary>
    [DataContract]
    public class VideoCaptureSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// The fields, not the properties, are the data members, so deserializing sets them
        /// directly: nothing is marked changed and no event is raised.
        /// </summary>
        [DataMember] private double brightness;
        [DataMember] private double contrast;
        [DataMember] private double hue;
        [DataMember] private double saturation;
        [DataMember] private double sharpness;
        [DataMember] private double gamma;
        [DataMember] private double whiteBalance;
        [DataMember] private double gain;
        [DataMember] private bool colorEnable;
        [DataMember] private bool backlightCompensation;
        /// <summary>
        /// Sent with the values, so the receiving side knows which ones the sender changed.
        /// </summary>
        [DataMember] private List<string> changes = new List<string>();

        /// <summary>
        /// Not a data member: suppression stays local to one instance.
        /// </summary>
        private bool eventsSuppressed;

        public event PropertyChangedEventHandler PropertyChanged;

        public double Brightness { get { return brightness; } set { Set(ref brightness, value, "Brightness"); } }
        public double Contrast { get { return contrast; } set { Set(ref contrast, value, "Contrast"); } }
        public double Hue { get { return hue; } set { Set(ref hue, value, "Hue"); } }
        public double Saturation { get { return saturation; } set { Set(ref saturation, value, "Saturation"); } }
        public double Sharpness { get { return sharpness; } set { Set(ref sharpness, value, "Sharpness"); } }
        public double Gamma { get { return gamma; } set { Set(ref gamma, value, "Gamma"); } }
        public double WhiteBalance { get { return whiteBalance; } set { Set(ref whiteBalance, value, "WhiteBalance"); } }
        public double Gain { get { return gain; } set { Set(ref gain, value, "Gain"); } }
        public bool ColorEnable { get { return colorEnable; } set { Set(ref colorEnable, value, "ColorEnable"); } }
        public bool BacklightCompensation { get { return backlightCompensation; } set { Set(ref backlightCompensation, value, "BacklightCompensation"); } }

        /// <summary>
        /// Plain properties: setting them marks nothing and raises nothing.
        /// </summary>
        [DataMember] public bool BrightnessSupported { get; set; }
        [DataMember] public bool ContrastSupported { get; set; }
        [DataMember] public bool HueSupported { get; set; }
        [DataMember] public bool SaturationSupported { get; set; }
        [DataMember] public bool SharpnessSupported { get; set; }
        [DataMember] public bool GammaSupported { get; set; }
        [DataMember] public bool WhiteBalanceSupported { get; set; }
        [DataMember] public bool GainSupported { get; set; }
        [DataMember] public bool ColorEnableSupported { get; set; }
        [DataMember] public bool BacklightCompensationSupported { get; set; }

        public void ClearChanges()
        {
            // Clears the marks only; the values stay and no event is raised.
            changes.Clear();
        }

        /// <summary>Takes over the values marked changed in the given settings, raising no event.</summary>
        public void ApplyChangesWithoutEvent(VideoCaptureSettings settings)
        {
            eventsSuppressed = true;
            try
            {
                // The names are the property names Set records, so GetProperty finds each of them.
                foreach (var name in settings.changes)
                {
                    var property = GetType().GetProperty(name);
                    // Goes through the setter, so an equal value is skipped and a different one is
                    // marked changed here too, only without the event.
                    property.SetValue(this, property.GetValue(settings, null), null);
                }
            }
            finally
            {
                // Reset in finally, so a throwing setter does not leave this instance silent for
                // good.
                eventsSuppressed = false;
            }
        }

        private void Set<T>(ref T field, T value, string name)
        {
            // object.Equals, so NaN over NaN counts as unchanged, unlike ==.
            if (Equals(field, value))
            {
                return;
            }

            field = value;
            // Each name once, in the order first changed; setting a value back does not unmark it.
            if (!changes.Contains(name))
            {
                changes.Add(name);
            }

            // Copied first, so a handler removed between the check and the call cannot leave it
            // null.
            var handler = PropertyChanged;
            if (!eventsSuppressed && handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
