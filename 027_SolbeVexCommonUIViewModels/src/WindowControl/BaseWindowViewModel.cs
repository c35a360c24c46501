using SolbeVex.Common.Observer;

namespace SolbeVex.Common.UI.WindowControl
{
    /// <summary>
    /// Base of the view models shown in a dialog window: YesEnabled gates its confirming button
    /// and DialogResult holds how it was closed (null while open or when dismissed).
    /// </summary>
    public abstract class BaseWindowViewModel : PropertyChangedNotifier
    {
        private bool yesEnabled = true;
        private bool? dialogResult;

        public bool YesEnabled
        {
            get { return yesEnabled; }
            set
            {
                if (yesEnabled == value)
                {
                    return;
                }

                yesEnabled = value;
                RaisePropertyChanged("YesEnabled");
            }
        }

        public bool? DialogResult
        {
            get { return dialogResult; }
            set
            {
                if (dialogResult == value)
                {
                    return;
                }

                dialogResult = value;
                RaisePropertyChanged("DialogResult");
            }
        }
    }
}
