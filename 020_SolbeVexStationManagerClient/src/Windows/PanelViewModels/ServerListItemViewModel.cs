/*
 * Shows one Server as a row in the server list. It turns the server's connection, service and
 * streaming states into display text, brushes, button visibilities and enabled flags, and it
 * exposes commands that act on that server. It listens to PropertyChanged on both the server and
 * its ServerData and re-raises the derived properties each change affects, so the bindings
 * refresh. Any property name the two handlers do not list throws, so a new property on Server or
 * its data must be added to a switch here. Stop, restart, delete, and disconnecting a server that
 * is not already Disconnected, all ask for confirmation through ViewModelHelper first; disposal
 * removes both subscriptions.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SolbeVex.Common.AppFramework;
using SolbeVex.Common.UI.Commands;
using SolbeVex.Common.UI.ViewModels;
using SolbeVex.StationManagerClient.Core;
using StationManagerCommonLibs.WcfServices;

namespace SolbeVex.StationManagerClient.Windows.PanelViewModels
{
    public class ServerListItemViewModel : BaseViewModel
    {
        private readonly Server server;
        private readonly ViewModelHelper viewModelHelper;
        private readonly ServerManager serverManager;

        /// <summary>
        /// Subscribes to the server and to its ServerData here. InternalDispose must remove the
        /// same two handlers, otherwise the server's events keep this item referenced.
        /// </summary>
        public ServerListItemViewModel(ServerManager serverManager, ViewModelHelper viewModelHelper, Dispatcher dispatcher, ExceptionHandler exceptionHandler, Server server) : base(dispatcher, exceptionHandler)
        {
            this.server = server;
            server.PropertyChanged += OnServerPropertyChanged;
            server.ServerData.PropertyChanged += OnServerDataChanged;

            this.viewModelHelper = viewModelHelper;
            this.serverManager = serverManager;
            ConnectCommand = new RelayCommand(ExecuteConnect);
            DisconnectCommand = new RelayCommand(ExecuteDisconnect);
            ToggleConnectCommand = new RelayCommand(ExecuteToggleConnect);
            RestartCommand = new RelayCommand(ExectureRestart);
            StartCommand = new RelayCommand(ExecuteStart);
            StopCommand = new RelayCommand(ExecuteStop);
            DeleteCommand = new RelayCommand(ExecuteDelete);
            ShowServerPropertiesCommand = new RelayCommand(ExecuteShowServerProperties);
        }

        public Server GetServer()
        {
            return server;
        }

        public ICommand ConnectCommand { get; private set; }

        public ICommand DisconnectCommand { get; private set; }

        public ICommand ToggleConnectCommand { get; private set; }

        public ICommand RestartCommand { get; private set; }

        public ICommand StartCommand { get; private set; }

        public ICommand StopCommand { get; private set; }

        public ICommand DeleteCommand { get; private set; }

        public ICommand ShowServerPropertiesCommand { get; private set; }

        public string ServerName
        {
            get
            {
                // A count of -1 is shown as "?", and numbers use the invariant culture. For
                // example, name Alpha with StreamingMounts 2 and TotalMounts -1 gives "Alpha
                // (2/?)".
                string strStreamingMounts = server.StreamingMounts == -1 ? "?" : server.StreamingMounts.ToString(CultureInfo.InvariantCulture);
                string strTotalMounts = server.TotalMounts == -1 ? "?" : server.TotalMounts.ToString(CultureInfo.InvariantCulture);
                return server.ServerData.ServerName + " (" + strStreamingMounts + "/" + strTotalMounts + ")";
            }
        }

        public Brush StreamingStateColor
        {
            get
            {
                // Disconnected, Unknown and any unlisted value fall back to light gray, so only
                // the three reported streaming levels get a colour.
                switch (server.StreamingState)
                {
                    case StreamingState.Disconnected:
                    case StreamingState.Unknown:
                        return Brushes.LightGray;
                    case StreamingState.NotStreaming:
                        return Brushes.Red;
                    case StreamingState.PartiallyStreaming:
                        return Brushes.Yellow;
                    case StreamingState.Streaming:
                        return Brushes.Green;
                    default:
                        return Brushes.LightGray;
                }
            }
        }

        public string StatusText
        {
            get
            {
                // Transitional states only: connecting or disconnecting first, then starting,
                // stopping or restarting, joined by ", " and ending in "...", for example
                // "Connecting, Starting...". Stable states give an empty string.
                string statusText = "";
                if (server.ConnectionState == ConnectionState.Connecting || server.ConnectionState == ConnectionState.Disconnecting)
                    statusText += server.ConnectionState.ToString();

                if (server.ServiceState == ServiceState.Stopping || server.ServiceState == ServiceState.Starting || server.ServiceState == ServiceState.Restarting)
                {
                    if (statusText.Length > 0)
                        statusText += ", ";

                    statusText += server.ServiceState.ToString();
                }

                if (statusText.Length > 0)
                    statusText += "...";

                return statusText;
            }
        }

        public Visibility StatusTextVisibility
        {
            get
            {
                // Tests exactly the states that make StatusText non-empty, so the text is
                // collapsed whenever it would be blank; change both properties together.
                if (server.ConnectionState == ConnectionState.Connecting || server.ConnectionState == ConnectionState.Disconnecting)
                    return Visibility.Visible;

                if (server.ServiceState == ServiceState.Stopping || server.ServiceState == ServiceState.Starting || server.ServiceState == ServiceState.Restarting)
                    return Visibility.Visible;

                return Visibility.Collapsed;
            }
        }

        public Visibility RestartButtonVisibility
        {
            get
            {
                // Visible only while the service is Starting or Started.
                if (server.ServiceState == ServiceState.Starting || server.ServiceState == ServiceState.Started)
                    return Visibility.Visible;

                return Visibility.Collapsed;
            }
        }

        public Visibility StartButtonVisibility
        {
            get
            {
                // Together with RestartButtonVisibility, each listed service state shows exactly
                // one of the two buttons, and a Disconnected service shows neither.
                if (server.ServiceState == ServiceState.Stopped || server.ServiceState == ServiceState.Stopping || server.ServiceState == ServiceState.Restarting || server.ServiceState == ServiceState.Unknown)
                    return Visibility.Visible;

                return Visibility.Collapsed;
            }
        }

        public Visibility StopButtonVisibility
        {
            get
            {
                // The Stop button is hidden only for a Disconnected service; in every other state
                // it stays visible and is enabled or greyed through IsStopEnabled and
                // StopButtonBrush.
                if (server.ServiceState == ServiceState.Disconnected)
                    return Visibility.Collapsed;

                return Visibility.Visible;
            }
        }

        public Brush StartButtonBrush
        {
            get
            {
                // Green only in the one state where IsStartEnabled can be true, so the colour
                // shows when starting is available.
                if (server.ServiceState == ServiceState.Stopped)
                    return Brushes.Green;

                return Brushes.Gray;
            }
        }

        public Brush StopButtonBrush
        {
            get
            {
                // Red only when Started, the state in which IsStopEnabled and IsRestartEnabled can
                // be true.
                if (server.ServiceState == ServiceState.Started)
                    return Brushes.Red;

                return Brushes.Gray;
            }
        }

        /// <summary>
        /// Every enabled flag is false while the server IsExecutingTask, so this row cannot start a
        /// second action until the running one finishes; that is why the IsExecutingTask case
        /// re-raises all six.
        /// </summary>
        public bool IsConnectEnabled
        {
            get { return !server.IsExecutingTask && server.ConnectionState == ConnectionState.Disconnected; }
        }

        public bool IsDisconnectEnabled
        {
            // Disconnecting is left out, so a disconnect already under way cannot be requested
            // again.
            get { return !server.IsExecutingTask && (server.ConnectionState == ConnectionState.Connecting || server.ConnectionState == ConnectionState.Connected); }
        }

        public bool IsStartEnabled
        {
            get { return !server.IsExecutingTask && server.ServiceState == ServiceState.Stopped; }
        }

        public bool IsStopEnabled
        {
            get { return !server.IsExecutingTask && server.ServiceState == ServiceState.Started; }
        }

        public bool IsRestartEnabled
        {
            get { return !server.IsExecutingTask && server.ServiceState == ServiceState.Started; }
        }

        public bool IsDeleteEnabled
        {
            get { return !server.IsExecutingTask; }
        }

        protected override void InternalDispose()
        {
            server.PropertyChanged -= OnServerPropertyChanged;
            server.ServerData.PropertyChanged -= OnServerDataChanged;

            base.InternalDispose();
        }

        private void OnServerPropertyChanged(object sender, PropertyChangedEventArgs eventArgs)
        {
            // Each case re-raises only the derived properties whose getters read the changed
            // value. If a getter starts reading another server property, add its name to the
            // matching case, or the binding will not refresh.
            switch (eventArgs.PropertyName)
            {
                case @"ConnectionState":
                    RaisePropertyChanged(@"StatusText");
                    RaisePropertyChanged(@"StatusTextVisibility");
                    RaisePropertyChanged(@"IsConnectEnabled");
                    RaisePropertyChanged(@"IsDisconnectEnabled");
                    break;
                case @"ServiceState":
                    RaisePropertyChanged(@"StatusText");
                    RaisePropertyChanged(@"StatusTextVisibility");
                    RaisePropertyChanged(@"RestartButtonVisibility");
                    RaisePropertyChanged(@"StartButtonVisibility");
                    RaisePropertyChanged(@"StopButtonVisibility");
                    RaisePropertyChanged(@"IsStartEnabled");
                    RaisePropertyChanged(@"IsStopEnabled");
                    RaisePropertyChanged(@"IsRestartEnabled");
                    RaisePropertyChanged(@"StartButtonBrush");
                    RaisePropertyChanged(@"StopButtonBrush");
                    break;
                case @"IsExecutingTask":
                    RaisePropertyChanged(@"IsConnectEnabled");
                    RaisePropertyChanged(@"IsDisconnectEnabled");
                    RaisePropertyChanged(@"IsStartEnabled");
                    RaisePropertyChanged(@"IsStopEnabled");
                    RaisePropertyChanged(@"IsRestartEnabled");
                    RaisePropertyChanged(@"IsDeleteEnabled");
                    break;
                case @"StreamingState":
                    RaisePropertyChanged(@"StreamingStateColor");
                    break;
                case @"StreamingMounts":
                case @"TotalMounts":
                    RaisePropertyChanged(@"ServerName");
                    break;
                // These known properties feed no value on this row and are ignored; without these
                // cases the default branch would throw for them.
                case @"ClientAddIns":
                case @"StationNames":
                case @"IsAdministrator":
                    break;
                default:
                    throw CreateUnrecognizedPropertyException(sender, eventArgs.PropertyName);
            }
        }

        private void OnServerDataChanged(object sender, PropertyChangedEventArgs eventArgs)
        {
            switch (eventArgs.PropertyName)
            {
                case @"ServerName":
                    // The data property and this view model's property are both named ServerName,
                    // so the name is relayed unchanged. The mount counts that also feed ServerName
                    // arrive through OnServerPropertyChanged instead.
                    RaisePropertyChanged(eventArgs.PropertyName);
                    break;
                case @"ActualServerAddress":
                case @"ServerAddress":
                case @"IsAutoConnect":
                case @"IsLocalHost":
                case @"UserName":
                case @"RememberUserName":
                case @"Password":
                case @"EncryptedPassword":
                case @"RememberPassword":
                case @"DomainName":
                case @"ActualDomainName":
                case @"HasDomain":
                    break;
                default:
                    throw CreateUnrecognizedPropertyException(sender, eventArgs.PropertyName);
            }
        }

        private void ExecuteConnect(object parameter)
        {
            // The state check makes the command do nothing unless the server is fully
            // Disconnected, even when it is invoked some other way than the bound button.
            if (server.ConnectionState == ConnectionState.Disconnected)
                viewModelHelper.ConnectToServer(server);
        }

        private void ExecuteDisconnect(object parameter)
        {
            // Confirmation is asked only when the server is not already Disconnected. A
            // Disconnected server goes straight to Disconnect with no prompt, and a declined
            // prompt leaves the connection alone.
            if (server.ConnectionState != ConnectionState.Disconnected && !viewModelHelper.AskConfirmationToDisconnectServer(server))
                return;

            server.Disconnect();
        }

        private void ExecuteToggleConnect(object parameter)
        {
            // Only a fully Disconnected server is connected; any other state, including Connecting,
            // goes down the disconnect path.
            if (server.ConnectionState == ConnectionState.Disconnected)
            {
                viewModelHelper.ConnectToServer(server);
            }
            else
            {
                if (!viewModelHelper.AskConfirmationToDisconnectServer(server))
                    return;

                server.Disconnect();
            }
        }

        private void ExectureRestart(object parameter)
        {
            // The service is restarted only if the user confirms.
            if (viewModelHelper.AskConfirmationToRestartServer(server))
                server.RestartWindowsService();
        }

        private void ExecuteStart(object parameter)
        {
            // Starting the service runs without any confirmation.
            server.StartWindowsService();
        }

        private void ExecuteStop(object parameter)
        {
            if (viewModelHelper.AskConfirmationToStopServer(server))
                server.StopWindowsService();
        }

        private void ExecuteDelete(object parameter)
        {
            // Removal goes through ServerManager rather than the Server object, and happens only
            // after the user confirms.
            if (viewModelHelper.AskConfirmationToDeleteServer(server))
                serverManager.RemoveServer(server, true);
        }

        private void ExecuteShowServerProperties(object parameter)
        {
            // If the properties dialog returns false, nothing is saved or connected. Only an
            // accepted dialog saves the server list and may connect.
            if (!viewModelHelper.ShowServerProperties(server, true))
                return;

            serverManager.SaveServers();

            // Connecting comes after the save, and only for a server that is Disconnected and now
            // marked IsAutoConnect, so turning auto-connect on in the dialog connects right away.
            if (server.ConnectionState == ConnectionState.Disconnected && server.ServerData.IsAutoConnect)
                viewModelHelper.ConnectToServer(server);
        }
    }
}
