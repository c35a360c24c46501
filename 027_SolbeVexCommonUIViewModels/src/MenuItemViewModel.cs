/*
 * View model for one menu entry. It holds header text, an optional tag object, enabled, checkable,
 * checked and separator flags, and a collection of child entries that form the submenu tree.
 * Executing SelectCommand raises the Selected event, and the command's can-execute answer follows
 * IsEnabled. Because it derives from BaseViewModel, its change notices go through the dispatcher.
 */
namespace SolbeVex.Common.UI.ViewModels
{
    #region Directives

    using System;
    using System.Collections.ObjectModel;
    using System.Windows.Threading;
    using AppFramework;
    using Commands;

    #endregion

    public class MenuItemViewModel : BaseViewModel
    {
        #region Events

        /// <summary>
        /// Starts with an empty handler, so OnSelect can raise it without a null check even when
        /// nothing has subscribed.
        /// </summary>
        public event EventHandler Selected = (d, e) => { };

        #endregion

        #region Fields

        private bool isEnabled = true;
        private bool isSeparator;
        private bool isCheckable;
        private bool isChecked;
        private string header = string.Empty;
        private object tag;

        #endregion


        #region Constructors

        public MenuItemViewModel(Dispatcher dispatcher, ExceptionHandler exceptionHandler)
            : base(dispatcher, exceptionHandler)
        {
            // The command asks OnCanSelect whether it may run, so it is disabled exactly when
            // IsEnabled is false.
            SelectCommand = new DelegateCommand(ExceptionHandler, OnCanSelect, OnSelect);
            // Starts empty, and submenus are built by adding items to it. The property itself is
            // assigned only here.
            SubMenuItemViewModels = new ObservableCollection<MenuItemViewModel>();
        }

        #endregion

        #region Properties

        public bool IsEnabled
        {
            get
            {
                return isEnabled;
            }
            set
            {
                if (isEnabled == value)
                {
                    return;
                }
                isEnabled = value;
                RaisePropertyChanged("IsEnabled");
                // After the flag flips, the command is told through the dispatcher to re-query
                // OnCanSelect, so bound controls pick up the new enabled state.
                DispatchAction(SelectCommand.NotifyCanExecuteChanged);
            }
        }

        public bool IsSeparator
        {
            get
            {
                return isSeparator;
            }
            set
            {
                if (isSeparator == value)
                {
                    return;
                }
                isSeparator = value;
                RaisePropertyChanged("IsSeparator");
            }
        }

        public bool IsCheckable
        {
            get
            {
                return isCheckable;
            }
            set
            {
                if (isCheckable == value)
                {
                    return;
                }
                isCheckable = value;
                RaisePropertyChanged("IsCheckable");
            }
        }

        public bool IsChecked
        {
            get
            {
                return isChecked;
            }
            set
            {
                if (isChecked == value)
                {
                    return;
                }
                isChecked = value;
                RaisePropertyChanged("IsChecked");
            }
        }

        public string Header
        {
            get
            {
                return header;
            }
            set
            {
                if (header == value)
                {
                    return;
                }

                header = value;
                RaisePropertyChanged("Header");
            }
        }

        public object Tag
        {
            get
            {
                return tag;
            }
            set
            {
                if (tag == value)
                {
                    return;
                }

                // Compared by reference because the field is typed object, so two separately boxed
                // equal values, such as 5 and 5, still count as a change.
                tag = value;
                RaisePropertyChanged("Tag");
            }
        }

        public DelegateCommand SelectCommand { get; private set; }
        public ObservableCollection<MenuItemViewModel> SubMenuItemViewModels { get; private set; }

        #endregion

        #region Methods

        private bool OnCanSelect(object iParameter)
        {
            // Reads the field directly, so the answer changes as soon as IsEnabled is set, even
            // before the queued notification runs.
            return isEnabled;
        }

        private void OnSelect(object iParameter)
        {
            // The sender is this item, so one handler can serve many items and tell them apart.
            Selected(this, EventArgs.Empty);
        }

        #endregion
    }
}
