/*
 * Keeps the client add-ins keyed by GUID. Each one is wrapped in a ClientAddInProxy that shares
 * the manager's attribute manager, dispatcher and loader settings. Adding builds settings, stores
 * the proxy, raises ClientAddInAdded and starts loading it with the current ServerSettings.
 * Removing raises ClientAddInRemoved and unloads the proxy. The dictionary is only touched under
 * clientAddInsLock, and a ClientAddIns property change is raised after each add or removal.
 */
using SolbeVex.Client.HostBase.Core.AddInEventArgs;
using SolbeVex.Client.HostBase.Core.Settings;
using SolbeVex.Common.AppFramework;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Observer;
using System;
using System.Collections.Generic;
using System.Windows.Threading;

namespace SolbeVex.Client.HostBase.Core
{
    public class ClientAddInsManager : PropertyChangedNotifier
    {
        public const string ClientAddInsProperty = "ClientAddIns";

        /// <summary>
        /// Initialized with empty handlers so the events can be raised without a null check even
        /// when nobody subscribes.
        /// </summary>
        public event EventHandler<ClientAddInEventArgs> ClientAddInAdded = (_, __) => {};
        public event EventHandler<ClientAddInEventArgs> ClientAddInRemoved = (_, __) => {};

        private readonly Dictionary<Guid, ClientAddInProxy> clientAddIns = new Dictionary<Guid, ClientAddInProxy>();
        private readonly object clientAddInsLock = new object();

        private readonly ClientAddInLoaderSettings addInLoaderSettings;
        private readonly AttributeManager attributeManager;
        private readonly Dispatcher dispatcher;
        private readonly ILogger logger;

        public ClientAddInsManager(AttributeManager attributeManager, Dispatcher dispatcher, ClientAddInLoaderSettings addInLoaderSettings, ILogger logger)
        {
            this.attributeManager    = attributeManager;
            this.dispatcher          = dispatcher;
            this.addInLoaderSettings = addInLoaderSettings;
            this.logger              = logger;
        }

        public ClientServerSettings ServerSettings { get; set; }

        public ClientAddInProxy[] ClientAddIns
        {
            get
            {
                List<ClientAddInProxy> list;

                lock (this.clientAddInsLock)
                {
                    // The snapshot is taken under the lock and sorted outside it, so callers get a
                    // new array that later adds or removals do not change.
                    list = new List<ClientAddInProxy>(this.clientAddIns.Values);
                }

                list.Sort(CompareClientAddIns);

                return list.ToArray();
            }
        }

        public void AddClientAddIn(Guid clientAddInGuid, string clientAddInName, Version clientAddInVersion, Uri downloadUri, bool isAdministrator)
        {
            // Wraps a fixed flag in a function; the other overload lets callers supply a function
            // that is read later rather than now.
            AddClientAddIn(clientAddInGuid, clientAddInName, clientAddInVersion, downloadUri, () => { return isAdministrator; });
        }

        public void AddClientAddIn(Guid clientAddInGuid, string clientAddInName, Version clientAddInVersion, Uri downloadUri, Func<bool> isAdministrator)
        {
            lock (this.clientAddInsLock)
            {
                // A duplicate GUID replaces the existing add-in, which is unloaded and removed
                // first. RemoveClientAddIn re-enters the same lock on the same thread, which
                // Monitor allows.
                if (this.clientAddIns.ContainsKey(clientAddInGuid))
                {
                    logger.LogMessage("Adding a client add-in that already exists (Guid = " + clientAddInGuid + "). Removing the existing add-in so it can be replaced by the new one.", Common.Logging.LogMessageType.Warning);

                    RemoveClientAddIn(clientAddInGuid);
                }

                logger.LogMessage(string.Format("Adding component {0} {1} ({2}) ...", clientAddInName, clientAddInVersion, clientAddInGuid), Common.Logging.LogMessageType.Info);

                var addInSettings = BuildAddInSettings(clientAddInGuid, clientAddInName, clientAddInVersion, downloadUri, isAdministrator);
                var component     = new ClientAddInProxy(addInSettings, this.addInLoaderSettings, this.logger.GetLogger()) { AttributeManager = this.attributeManager, Dispatcher = this.dispatcher };
                this.clientAddIns.Add(clientAddInGuid, component);

                
                // Subscribers hear of the add-in before loading begins and while the lock is still
                // held.
                ClientAddInAdded(this, new SolbeVex.Client.HostBase.Core.AddInEventArgs.ClientAddInEventArgs(component));

                // Loading is only started here; BeginLoad receives whatever ServerSettings holds
                // at this moment.
                component.BeginLoad(ServerSettings, null, null);
            }

            RaisePropertyChanged(ClientAddInsProperty);
        }

        public void RemoveClientAddIn(Guid clientAddInGuid)
        {
            lock (this.clientAddInsLock)
            {
                // Removing an unknown GUID does nothing and raises no property change.
                if (!this.clientAddIns.ContainsKey(clientAddInGuid))
                {
                    return;
                }

                UnloadClientAddIn(this.clientAddIns[clientAddInGuid]);
                this.clientAddIns.Remove(clientAddInGuid);
            }

            RaisePropertyChanged(ClientAddInsProperty);
        }

        public void RemoveAllClientAddIns()
        {
            lock (this.clientAddInsLock)
            {
                // Unloading does not change the dictionary, so iterating Values while unloading is
                // allowed; the dictionary is cleared once all are unloaded.
                foreach (var clientAddIn in this.clientAddIns.Values)
                {
                    UnloadClientAddIn(clientAddIn);
                }

                this.clientAddIns.Clear();
            }

            RaisePropertyChanged(ClientAddInsProperty);
        }
        private void UnloadClientAddIn(ClientAddInProxy clientAddIn)
        {
            logger.LogMessage(string.Format("Removing component {0} {1} ({2}) ...", clientAddIn.Name, clientAddIn.Version, clientAddIn.ClientAddInGuid), Common.Logging.LogMessageType.Info);

            // ClientAddInRemoved is raised before Unload is called on the proxy.
            ClientAddInRemoved(this, new ClientAddInEventArgs(clientAddIn));

            clientAddIn.Unload();
        }

        /// <summary>
        /// Orders by PreferredTabIndex ascending, placing every negative index after all
        /// non-negative ones and treating negatives as equal to each other. For indexes 2 and 5 the
        /// result is -3, so 2 comes first; for -1 and 3 it is 1, so the -1 add-in goes last.
        /// </summary>
        private static int CompareClientAddIns(ClientAddInProxy left, ClientAddInProxy right)
        {
            var leftTabIndex  = left.PreferredTabIndex;
            var rightTabIndex = right.PreferredTabIndex;

            if ((leftTabIndex < 0) && (rightTabIndex < 0))
            {
                return 0;
            }

            if (leftTabIndex < 0)
            {
                return 1;
            }

            if (rightTabIndex < 0)
            {
                return -1;
            }

            return leftTabIndex - rightTabIndex;
        }

        private ClientAddInSettings BuildAddInSettings(Guid clientAddInId, string clientAddInName, Version clientAddInVersion, Uri downloadUri, Func<bool> isAdministrator)
        {
            ClientAddInSettings addInSettings = new ClientAddInSettings
            {
                AddInGuid       = clientAddInId,
                AddInName       = clientAddInName,
                AddInVersion    = clientAddInVersion,
                DownloadUri     = downloadUri,
                IsAdministrator = isAdministrator
            };

            return addInSettings;
        }
    }
}
