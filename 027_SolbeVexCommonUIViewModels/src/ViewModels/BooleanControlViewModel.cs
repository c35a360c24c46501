/*
 * Holds a check box's state for binding. The Value setter raises PropertyChanged and then
 * ValueChanged, and only when the value really differs. SetValueWithoutValueChangeEvent raises
 * only PropertyChanged.
 */
using System;
using SolbeVex.Common.Events;
using SolbeVex.Common.Observer;

namespace SolbeVex.Common.UI.ViewModels
{
    /// <summary>
    /// A check box's value. ValueChanged tells of the user's changes; the owner puts values from
    /// elsewhere with SetValueWithoutValueChangeEvent.
    /// </summary>
    public class BooleanControlViewModel : PropertyChangedNotifier
    {
        private bool enabled = true;
        private bool value;

        /// <summary>
        /// Starts with an empty delegate, so it can be raised without a null check.
        /// </summary>
        public event EventHandler<EventArgs<bool>> ValueChanged = delegate { };

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; RaisePropertyChanged("Enabled"); }
        }

        public bool Value
        {
            get { return value; }
            set
            {
                // Setting the same value again raises neither event, for example true when it is
                // already true.
                if (this.value == value)
                {
                    return;
                }

                SetValueWithoutValueChangeEvent(value);
                // The field and PropertyChanged are updated first, so handlers read the new Value.
                ValueChanged(this, new EventArgs<bool>(value));
            }
        }

        public void SetValueWithoutValueChangeEvent(bool newValue)
        {
            value = newValue;
            RaisePropertyChanged("Value");
        }
    }
}
