/*
 * Provides a bindable menu item that can be nested. Every property setter raises a change
 * notification only when the value really changes. SelectCommand is bound to the item: it can run
 * only while IsEnabled is true, and running it raises Selected. Child items live in a private
 * list, and ChildItems gives callers an array copy of it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using SolbeVex.Common.Observer;
using SolbeVex.Common.UI.Commands;

namespace SolbeVex.MediaEncoder.UI.ViewModels
{
    public class MenuItemViewModel : PropertyChangedNotifier
    {
        #region Consts

        /// <summary>
        /// Equal to the name of the ChildItems property; change notifications for the children use
        /// it.
        /// </summary>
        public const string CHILD_ITEMS = "ChildItems";

        #endregion

        #region Members

        private bool isCheckable;
        private bool isChecked;
        private bool isSeparator;
        private object tag;
        private readonly List<MenuItemViewModel> childItems = new List<MenuItemViewModel>();
        private string header = "";
        private bool isEnabled = true;

        #endregion
        #region Events

        /// <summary>
        /// Starts with an empty handler, so OnExecute can raise it without checking for null.
        /// </summary>
        public event EventHandler Selected = (e, m) => { };

        #endregion

        #region Constructor

        public MenuItemViewModel()
        {
            // Whether the command can run follows isEnabled, and running it raises Selected.
            SelectCommand = new RelayCommand(OnExecute, OnCanExecute);
        }

        #endregion
        #region Public Properties

        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled == value)
                    return;
                isEnabled = value;
                RaisePropertyChanged("IsEnabled");
            }
        }

        public bool IsSeparator
        {
            get { return isSeparator; }
            set
            {
                if (isSeparator == value)
                    return;
                isSeparator = value;
                RaisePropertyChanged("IsSeparator");
            }
        }

        public bool IsCheckable
        {
            get { return isCheckable; }
            set
            {
                if (isCheckable == value)
                    return;
                isCheckable = value;
                RaisePropertyChanged("IsCheckable");
            }
        }

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                if (isChecked == value)
                    return;
                isChecked = value;
                RaisePropertyChanged("IsChecked");
            }
        }

        public string Header
        {
            get { return header; }
            set
            {
                if (header == value)
                    return;
                header = value;
                RaisePropertyChanged("Header");
            }
        }

        public object Tag
        {
            get { return tag; }
            set
            {
                // Tag is compared by reference, so setting a different but equal object still
                // raises a notification.
                if (tag == value)
                    return;
                tag = value;
                RaisePropertyChanged("Tag");
            }
        }

        public ICommand SelectCommand { get; private set; }

        /// <summary>
        /// ToArray builds a new array on each read, so changes to the list are only seen by reading
        /// again after the notification.
        /// </summary>
        public MenuItemViewModel[] ChildItems { get { return childItems.ToArray(); } }

        #endregion

        #region Public Methods

        public void AddChildItem(MenuItemViewModel subMenuItem)
        {
            // Always notifies, and the same item can be added more than once.
            childItems.Add(subMenuItem);
            RaisePropertyChanged(CHILD_ITEMS);
        }

        public void RemoveChildItem(MenuItemViewModel subMenuItem)
        {
            // Notifies only if the item was actually in the list.
            if (childItems.Remove(subMenuItem))
                RaisePropertyChanged(CHILD_ITEMS);
        }

        public void ClearChildItems()
        {
            // Clearing an empty list raises no notification.
            if (childItems.Count == 0)
                return;
            childItems.Clear();
            RaisePropertyChanged(CHILD_ITEMS);
        }

        #endregion

        #region Private Methods

        private bool OnCanExecute(object iParameter) { return isEnabled; }

        private void OnExecute(object iParameter) { Selected(this, new EventArgs()); }

        #endregion
    }
}
