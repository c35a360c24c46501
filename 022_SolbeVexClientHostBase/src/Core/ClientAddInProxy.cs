using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SolbeVex.Client.HostBase.Core.AddInEventArgs;
using SolbeVex.Client.HostBase.Core.Settings;
using SolbeVex.Client.HostBase.Core.State;
using SolbeVex.Common.AppFramework;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Observer;
using SolbeVex.Common.UI.Utils;
using SolbeVex.Component.Client.AddIn.HostViews;
using SolbeVex.Component.Client.AddIn.HostViews.Data;
using LogMessageType = SolbeVex.Common.Logging.LogMessageType;

namespace SolbeVex.Client.HostBase.Core
{
    /// <summary>
    /// A client add-in as the host sees it. BeginLoad loads it through a ClientAddInLoader on a
    /// pool thread; until it is loaded its name and version are the ones asked for. What the
    /// add-in asks of the host comes out of the ShowDialog, CloseDialog, ShowModelessControl,
    /// CloseModelessControl, ShowContextMenu and ShowMessageBox events; its properties are kept
    /// through the AttributeManager and its log messages go to the logger. Property changes are
    /// raised on the Dispatcher's thread.
    /// </summary>
    public class ClientAddInProxy : PropertyChangedNotifier
    {
        private static readonly IList<MenuItem> NoMenuItems = new MenuItem[0];

        private readonly ClientAddInSettings addInSettings;
        private readonly ClientAddInLoader loader;
        private readonly ILogger logger;
        private readonly object stateLock = new object();

        private ClientAddInState state = ClientAddInState.Created;
        private ClientAddInView clientAddInView;
        private IList<MenuItem> menuItems = NoMenuItems;
        private IList<MenuItem> contextMenuItems = NoMenuItems;
        private Task loadTask;

        public ClientAddInProxy(ClientAddInSettings addInSettings, ClientAddInLoaderSettings addInLoaderSettings, ILogger logger)
        {
            this.addInSettings = addInSettings;
            this.logger = logger;
            loader = new ClientAddInLoader(addInSettings, addInLoaderSettings, logger);
        }

        public event EventHandler<ShowDialogEventArgs> ShowDialog = delegate { };
        public event EventHandler<CloseDialogEventArgs> CloseDialog = delegate { };
        public event EventHandler<ShowModelessControlEventArgs> ShowModelessControl = delegate { };
        public event EventHandler<CloseModelessControlEventArgs> CloseModelessControl = delegate { };
        public event EventHandler ShowContextMenu = delegate { };
        public event MessageBoxEventHandler ShowMessageBox = delegate { };

        public AttributeManager AttributeManager { get; set; }

        public Dispatcher Dispatcher { get; set; }

        public Guid ClientAddInGuid
        {
            get { return addInSettings.AddInGuid; }
        }

        public string Name
        {
            get
            {
                var view = clientAddInView;
                return view != null ? view.Name : addInSettings.AddInName;
            }
        }

        public Version Version
        {
            get
            {
                var view = clientAddInView;
                return view != null ? view.Version : addInSettings.AddInVersion;
            }
        }

        public string DisplayName
        {
            get
            {
                var view = clientAddInView;
                return view != null ? view.DisplayName : addInSettings.AddInName + " " + addInSettings.AddInVersion;
            }
        }

        /// <summary>
        /// The add-in's preferred place among the tabs; -1 (none) until it is loaded.
        /// </summary>
        public int PreferredTabIndex
        {
            get
            {
                var view = clientAddInView;
                return view != null ? view.PreferredTabIndex : -1;
            }
        }

        public ClientAddInState State
        {
            get { return state; }
        }

        /// <summary>
        /// The add-in's control, null until it is loaded. Read on the UI thread: the add-in creates
        /// it on the first read.
        /// </summary>
        public FrameworkElement ComponentControl
        {
            get
            {
                var view = clientAddInView;
                return view != null ? view.ComponentControl : null;
            }
        }

        public IList<MenuItem> MenuItems
        {
            get { return menuItems; }
        }

        public IList<MenuItem> ContextMenuItems
        {
            get { return contextMenuItems; }
        }

        /// <summary>
        /// Starts loading the add-in on a pool thread; State tells how it went (Loaded or Error).
        /// </summary>
        public IAsyncResult BeginLoad(ClientServerSettings serverSettings, AsyncCallback callback, object asyncState)
        {
            var task = Task.Factory.StartNew(s => Load(serverSettings), asyncState);
            lock (stateLock)
            {
                loadTask = task;
            }

            if (callback != null)
            {
                task.ContinueWith(t => callback(t));
            }

            return task;
        }

        /// <summary>
        /// Stops a load under way, waits for it and unloads the add-in if it was loaded.
        /// </summary>
        public void Unload()
        {
            Task task;
            lock (stateLock)
            {
                SetState(ClientAddInState.Unloading);
                task = loadTask;
            }

            loader.Abort();
            if (task != null)
            {
                task.Wait();
            }

            var view = clientAddInView;
            clientAddInView = null;
            menuItems = NoMenuItems;
            contextMenuItems = NoMenuItems;
            if (view != null)
            {
                loader.UnloadClientAddIn(view);
            }

            SetState(ClientAddInState.Unloaded);
            RaisePropertyChanged("ComponentControl");
            RaisePropertyChanged("MenuItems");
            RaisePropertyChanged("ContextMenuItems");
        }

        /// <summary>
        /// Tells the add-in that the host closed the window of one of its modeless controls.
        /// </summary>
        public void SignalModelessControlClosed(FrameworkElement control)
        {
            var view = clientAddInView;
            if (view != null)
            {
                view.CloseModelessControl(control);
            }
        }

        protected override void RaisePropertyChanged(string propertyName)
        {
            Dispatcher.BeginDispatch(() => base.RaisePropertyChanged(propertyName));
        }

        private void Load(ClientServerSettings serverSettings)
        {
            lock (stateLock)
            {
                // Unloaded before the load started.
                if (state != ClientAddInState.Created)
                {
                    return;
                }

                SetState(ClientAddInState.Loading);
            }

            try
            {
                var view = loader.LoadClientAddIn(serverSettings, CreateHost());
                lock (stateLock)
                {
                    clientAddInView = view;
                    menuItems = ReadMenuItems(view.MenuItems);
                    contextMenuItems = ReadMenuItems(view.ContextMenuItems);
                    if (state == ClientAddInState.Loading)
                    {
                        SetState(ClientAddInState.Loaded);
                    }
                }

                foreach (var propertyName in new[] { "Name", "Version", "DisplayName", "PreferredTabIndex", "ComponentControl", "MenuItems", "ContextMenuItems" })
                {
                    RaisePropertyChanged(propertyName);
                }
            }
            catch (OperationCanceledException)
            {
                logger.LogMessage("Load of client add-in {0} {1} aborted.", LogMessageType.Info, addInSettings.AddInName, addInSettings.AddInVersion);
            }
            catch (Exception exception)
            {
                logger.LogMessage("An error occurred loading client add-in {0} {1}", LogMessageType.Error, exception, addInSettings.AddInName, addInSettings.AddInVersion);
                lock (stateLock)
                {
                    if (state == ClientAddInState.Loading)
                    {
                        SetState(ClientAddInState.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Its own method: where WPF is missing (Mono), creating the host fails here, inside the
        /// load's error handling.
        /// </summary>
        private ClientHostBase CreateHost()
        {
            return new Host(this);
        }

        private void SetState(ClientAddInState newState)
        {
            state = newState;
            RaisePropertyChanged("State");
        }

        /// <summary>
        /// The add-in's menu (none: empty), each item's click sent back to the add-in.
        /// </summary>
        private IList<MenuItem> ReadMenuItems(IList<MenuItem> items)
        {
            if (items == null)
            {
                return NoMenuItems;
            }

            foreach (var item in items)
            {
                HookClicks(item);
            }

            return items;
        }

        private void HookClicks(MenuItem item)
        {
            item.Clicked += OnMenuItemClicked;
            foreach (var subMenuItem in item.SubMenuItems)
            {
                HookClicks(subMenuItem);
            }
        }

        private void OnMenuItemClicked(object sender, EventArgs e)
        {
            var view = clientAddInView;
            if (view != null)
            {
                view.ClickMenuItem(((MenuItem)sender).MenuItemId);
            }
        }

        /// <summary>
        /// What the host offers the add-in, on the proxy's behalf.
        /// </summary>
        private sealed class Host : ClientHostBase
        {
            private readonly ClientAddInProxy proxy;

            public Host(ClientAddInProxy proxy)
            {
                this.proxy = proxy;
            }

            public override void NotifyMenuItemsChanged()
            {
                var view = proxy.clientAddInView;
                if (view != null)
                {
                    proxy.menuItems = proxy.ReadMenuItems(view.MenuItems);
                    proxy.RaisePropertyChanged("MenuItems");
                }
            }

            public override void NotifyContextMenuItemsChanged()
            {
                var view = proxy.clientAddInView;
                if (view != null)
                {
                    proxy.contextMenuItems = proxy.ReadMenuItems(view.ContextMenuItems);
                    proxy.RaisePropertyChanged("ContextMenuItems");
                }
            }

            /// <summary>
            /// The host has nothing to do when an add-in's control gets the focus.
            /// </summary>
            public override void GotFocus()
            {
            }

            /// <summary>
            /// The add-in's properties are the user's attributes "&lt;add-in name&gt;.&lt;property&gt;"; null
            /// when never saved.
            /// </summary>
            public override string LoadProperty(string property)
            {
                return proxy.AttributeManager.GetAttribute<string>(PropertyName(property), null);
            }

            public override void SaveProperty(string property, string value)
            {
                proxy.AttributeManager.SetAttribute(PropertyName(property), value);
            }

            public override void FireLogMessage(LogMessageEventArgs eventArgs)
            {
                proxy.logger.LogMessage(eventArgs.Message, (LogMessageType)(int)eventArgs.Type, eventArgs.Exception);
            }

            public override void ShowContextMenu()
            {
                proxy.ShowContextMenu(proxy, EventArgs.Empty);
            }

            public override bool? ShowDialog(FrameworkElement control, string title)
            {
                var eventArgs = new ShowDialogEventArgs(control, title);
                proxy.ShowDialog(proxy, eventArgs);
                return eventArgs.DialogResult;
            }

            public override void CloseDialog(bool? result)
            {
                proxy.CloseDialog(proxy, new CloseDialogEventArgs(result));
            }

            public override MessageBoxResult ShowMessageBox(string message, string title, MessageBoxButton options, MessageBoxImage image, MessageBoxResult defaultResult)
            {
                var eventArgs = new MessageBoxEventArgs(message, title, options, image, defaultResult);
                proxy.ShowMessageBox(proxy, eventArgs);
                return eventArgs.Result;
            }

            public override void ShowModelessControl(FrameworkElement control, string title, bool resizeable, int defaultWidth, int defaultHeight)
            {
                proxy.ShowModelessControl(proxy, new ShowModelessControlEventArgs(control, title, resizeable, defaultWidth, defaultHeight));
            }

            public override void CloseModelessControl(FrameworkElement control)
            {
                proxy.CloseModelessControl(proxy, new CloseModelessControlEventArgs(control));
            }

            private string PropertyName(string property)
            {
                return proxy.addInSettings.AddInName + "." + property;
            }
        }
    }
}
