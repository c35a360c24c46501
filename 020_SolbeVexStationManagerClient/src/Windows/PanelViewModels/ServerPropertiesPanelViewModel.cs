/*
 * Backs the server properties dialog. Every property reads and writes the ServerData passed in, so
 * edits land on that object as they are made. Changes from ServerData are relayed to the view
 * along with the enable flags that depend on them. OK validates the fields before setting
 * DialogResult to true and requesting close. Cancel asks for confirmation when anything changed,
 * then sets DialogResult to false.
 */
using System.ComponentModel;
using System.Security;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using SolbeVex.Common.AppFramework;
using SolbeVex.Common.Security;
using SolbeVex.Common.UI.Commands;
using SolbeVex.Common.UI.ViewModels;
using SolbeVex.StationManagerClient.Core;

namespace SolbeVex.StationManagerClient.Windows.PanelViewModels
{
    public class ServerPropertiesPanelViewModel : RequestCloseBaseViewModel
    {
        private ServerData serverData;

        public ServerPropertiesPanelViewModel(Dispatcher dispatcher,
            ExceptionHandler exceptionHandler, ServerData serverData)
            : base(dispatcher, exceptionHandler)
        {
            // Set before subscribing, so only changes made after construction mark the dialog as
            // modified.
            IsModified = false;

            OkCommand = new RelayCommand(okCommand_Execute);
            CancelCommand = new RelayCommand(cancelCommand_Execute);

            this.serverData = serverData;
            this.serverData.PropertyChanged += serverData_PropertyChanged;
        }

        public bool IsModified { get; private set; }

        public ICommand OkCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }

        public string ServerName
        {
            get { return serverData.ServerName; }
            set { serverData.ServerName = value; }
        }

        public string ServerAddress
        {
            get { return serverData.ServerAddress; }
            set { serverData.ServerAddress = value; }
        }

        public bool IsLocalHost
        {
            get { return serverData.IsLocalHost; }
            set { serverData.IsLocalHost = value; }
        }

        /// <summary>
        /// Inverse of IsLocalHost, so two radio-style bindings share one stored flag. Setting
        /// IsRemoteHost to true stores IsLocalHost as false.
        /// </summary>
        public bool IsRemoteHost
        {
            get { return !serverData.IsLocalHost; }
            set { serverData.IsLocalHost = !value; }
        }

        public bool RememberUserName
        {
            get { return serverData.RememberUserName; }
            set { serverData.RememberUserName = value; }
        }

        public string UserName
        {
            get { return serverData.UserName; }
            set { serverData.UserName = value; }
        }

        public bool RememberPassword
        {
            get { return serverData.RememberPassword; }
            set { serverData.RememberPassword = value; }
        }

        public SecureString Password
        {
            get { return serverData.Password; }
            set { serverData.Password = value; }
        }

        public bool HasDomain
        {
            get { return serverData.HasDomain; }
            set { serverData.HasDomain = value; }
        }

        public string DomainName
        {
            get { return serverData.DomainName; }
            set { serverData.DomainName = value; }
        }

        public bool IsAutoConnect
        {
            get { return serverData.IsAutoConnect; }
            set { serverData.IsAutoConnect = value; }
        }

        /// <summary>
        /// Each enable flag below is derived from IsLocalHost, RememberUserName, RememberPassword
        /// and HasDomain, so serverData_PropertyChanged must announce it whenever one of those
        /// changes.
        /// </summary>
        public bool IsRemoteSettingsEnabled
        {
            get { return !serverData.IsLocalHost; }
        }

        public bool IsUserNameEnabled
        {
            get { return !serverData.IsLocalHost && serverData.RememberUserName; }
        }

        public bool IsRememberPasswordEnabled
        {
            get { return !serverData.IsLocalHost && serverData.RememberUserName; }
        }

        public bool IsPasswordEnabled
        {
            // For example, a remote server with a remembered user name but RememberPassword off
            // gives false, so the password box is disabled.
            get { return !serverData.IsLocalHost && serverData.RememberUserName && serverData.RememberPassword; }
        }

        public bool IsHasDomainEnabled
        {
            get { return !serverData.IsLocalHost && serverData.RememberUserName; }
        }

        public bool IsDomainNameEnabled
        {
            get
            {
                return !serverData.IsLocalHost && serverData.RememberUserName && serverData.HasDomain;
            }
        }

        /// <summary>
        /// Unhooks from ServerData, which can outlive this dialog.
        /// </summary>
        protected override void InternalDispose()
        {
            serverData.PropertyChanged -= serverData_PropertyChanged;
            base.InternalDispose();
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, showing one error message. Local-host
        /// servers need only a name. Remote servers also need an address, and a user name only when
        /// RememberUserName is on. For example, a remote server with RememberUserName off and an
        /// empty user name passes.
        /// </summary>
        private bool ValidateServerData()
        {
            if (string.IsNullOrEmpty(ServerName))
            {
                DisplayErrorMessage("A server name is required for the server.", "Server name is empty.");
                return false;
            }
            if (IsLocalHost)
            {
                // No other data required if the Server is on the local host.
                return true;
            }
            if (string.IsNullOrEmpty(ServerAddress))
            {
                DisplayErrorMessage("A server address is required if the server is not on the local machine.",
                    "Server address is empty.");
                return false;
            }
            if (!RememberUserName)
            {
                // No other data required if Remember user name is not checked.
                return true;
            }
            if (string.IsNullOrEmpty(UserName))
            {
                DisplayErrorMessage("A username must be provided when the Remember username option is checked.",
                    "User name is empty.");
                return false;
            }
            // The password is checked only when it is to be remembered.
            if (RememberPassword && Password.IsNullOrEmpty())
            {
                DisplayErrorMessage("A password must be provided when the Remember password option is checked.",
                    "Password is empty.");
                return false;
            }
            // The domain name is checked only when HasDomain is on.
            if (HasDomain && string.IsNullOrEmpty(DomainName))
            {
                DisplayErrorMessage("A domain name must be provided when the Domain checkbox is checked.",
                    "Domain name is empty.");
                return false;
            }
            return true;
        }

        private void DisplayErrorMessage(string message, string title)
        {
            MessageBoxViewModel.ShowMessageBox(Dispatcher, ExceptionHandler, message, title,
                MessageBoxImage.Error, MessageBoxButton.OK, MessageBoxResult.OK);
        }

        private void okCommand_Execute(object parameter)
        {
            // An invalid form keeps the dialog open, with the error already shown by
            // ValidateServerData.
            if (!ValidateServerData())
            {
                return;
            }

            DialogResult = true;
            OnCloseRequested();
        }

        private void cancelCommand_Execute(object parameter)
        {
            // The dialog stays open only when changes exist and the user answers No; an unmodified
            // dialog closes without asking.
            if (IsModified &&
                MessageBoxViewModel.ShowMessageBox(Dispatcher, ExceptionHandler,
                "You will lose modifications. Do you still want to cancel?",
                "StationManager Client", MessageBoxImage.Exclamation, MessageBoxButton.YesNo, MessageBoxResult.No) ==
                MessageBoxResult.No)
            {
                // Cancel the operation if the user chose not to lose the modifications.
                return;
            }

            DialogResult = false;
            OnCloseRequested();
        }

        private void serverData_PropertyChanged(object sender, PropertyChangedEventArgs eventArgs)
        {
            // Set before the switch, so any relayed change counts as a modification, including the
            // ones that are otherwise ignored.
            IsModified = true;
            switch (eventArgs.PropertyName)
            {
                case "ServerName":
                case "ServerAddress":
                case "UserName":
                case "Password":
                case "DomainName":
                case "IsAutoConnect":
                    RaisePropertyChanged(eventArgs.PropertyName);
                    break;
                // These change without a matching property on this view model, so they are not
                // relayed.
                case "EncryptedPassword":
                case "ActualServerAddress":
                case "ActualDomainName":
                    break;
                // IsLocalHost feeds every enable flag, so all of them are re-announced along with
                // IsRemoteHost.
                case "IsLocalHost":
                    RaisePropertyChanged(eventArgs.PropertyName);
                    RaisePropertyChanged("IsRemoteHost");
                    RaisePropertyChanged("IsRemoteSettingsEnabled");
                    RaisePropertyChanged("IsUserNameEnabled");
                    RaisePropertyChanged("IsRememberPasswordEnabled");
                    RaisePropertyChanged("IsPasswordEnabled");
                    RaisePropertyChanged("IsHasDomainEnabled");
                    RaisePropertyChanged("IsDomainNameEnabled");
                    break;
                // RememberUserName feeds every enable flag except IsRemoteSettingsEnabled.
                case "RememberUserName":
                    RaisePropertyChanged(eventArgs.PropertyName);
                    RaisePropertyChanged("IsUserNameEnabled");
                    RaisePropertyChanged("IsRememberPasswordEnabled");
                    RaisePropertyChanged("IsHasDomainEnabled");
                    RaisePropertyChanged("IsPasswordEnabled");
                    RaisePropertyChanged("IsDomainNameEnabled");
                    break;
                case "RememberPassword":
                    RaisePropertyChanged(eventArgs.PropertyName);
                    RaisePropertyChanged("IsPasswordEnabled");
                    break;
                case "HasDomain":
                    RaisePropertyChanged(eventArgs.PropertyName);
                    RaisePropertyChanged("IsDomainNameEnabled");
                    break;
                // Any other name throws, so a new ServerData property must be listed here before
                // it is raised.
                default:
                    throw CreateUnrecognizedPropertyException(sender, eventArgs.PropertyName);
            }
        }
    }
}
