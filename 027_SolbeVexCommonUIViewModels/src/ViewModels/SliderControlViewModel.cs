/*
 * Holds a slider's enabled state, range, step sizes and value for binding, and each setter raises
 * PropertyChanged for its property. Value works like the check box model's. A real change raises
 * PropertyChanged and then ValueChanged. SetValueWithoutValueChangeEvent raises only
 * PropertyChanged.
 */
using System;
using SolbeVex.Common.Events;
using SolbeVex.Common.Observer;

namespace SolbeVex.Common.UI.ViewModels
{
    /// <summary>
    /// A slider's value and range. ValueChanged tells of the user's changes; the owner puts values
    /// from elsewhere with SetValueWithoutValueChangeEvent.
    /// </summary>
    public class SliderControlViewModel : PropertyChangedNotifier
    {
        private bool enabled = true;
        private double minimum;
        /// <summary>
        /// The defaults give a range of 0 to 100, steps of 1 and 10, and a value of 0.
        /// </summary>
        private double maximum = 100;
        private double smallChange = 1;
        private double largeChange = 10;
        private double value;

        public event EventHandler<EventArgs<double>> ValueChanged = delegate { };

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; RaisePropertyChanged("Enabled"); }
        }

        public double Minimum
        {
            get { return minimum; }
            // Range setters raise PropertyChanged even when the value is unchanged, and none of
            // them moves Value into the new range or checks Minimum against Maximum.
            set { minimum = value; RaisePropertyChanged("Minimum"); }
        }

        public double Maximum
        {
            get { return maximum; }
            set { maximum = value; RaisePropertyChanged("Maximum"); }
        }

        public double SmallChange
        {
            get { return smallChange; }
            set { smallChange = value; RaisePropertyChanged("SmallChange"); }
        }

        public double LargeChange
        {
            get { return largeChange; }
            set { largeChange = value; RaisePropertyChanged("LargeChange"); }
        }

        public double Value
        {
            get { return value; }
            set
            {
                // This is an exact double comparison. Setting 50.0 when the value is 50.0 raises
                // nothing, but 50.0000001 counts as a change and raises both events.
                if (this.value == value)
                {
                    return;
                }

                SetValueWithoutValueChangeEvent(value);
                // Handlers run after the field and PropertyChanged are updated, so they see the
                // new Value.
                ValueChanged(this, new EventArgs<double>(value));
            }
        }

        public void SetValueWithoutValueChangeEvent(double newValue)
        {
            value = newValue;
            RaisePropertyChanged("Value");
        }
    }
}
