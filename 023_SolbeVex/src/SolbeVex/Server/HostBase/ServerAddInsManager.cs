/*
 * Keeps the loaded server add-ins, keyed by name without regard to case, and drives each one's
 * life cycle through its ServerAddInProxy. AddServerAddIn builds settings and a proxy and
 * registers it under a lock, then loads and starts it outside the lock; if that fails, it unloads
 * and drops the proxy again. Every read or change of the dictionary happens while holding
 * serverAddInsLock, and readers get array copies rather than live collections. Proxy events are
 * re-raised as this manager's own events, and a proxy that reports a timeout is unloaded and
 * reloaded in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using SolbeVex.Component.Server.AddIn.HostViews;
using SolbeVex.Component.Server.AddIn.HostViews.Data;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Threading;
using SolbeVex.Server.HostBase.Settings;

namespace SolbeVex.Server.HostBase
{
    /// <summary>
    /// Contains all server addins and provides methods to manage them
    /// </summary>
    public class ServerAddInsManager
    {
        #region events

        /// <summary>
        /// Occurs when a client add-in has been added
        /// </summary>
        public event EventHandler<ClientAddInInfoEventArgs> ClientAddInAdded = (e, o) => { };

        /// <summary>
        /// Occurs when a client add-in has been removed
        /// </summary>
        public event EventHandler<ClientAddInInfoEventArgs> ClientAddInRemoved = (e, o) => { };

        /// <summary>
        /// Occurs when mounts state of one of the add-ins has changed
        /// </summary>
        public event EventHandler<MountsStateEventArgs> MountsStateHasChanged = (e, o) => { };

        #endregion

        #region private fields

        private readonly ServerAddInLoaderSettings addInLoaderSettings;
        private readonly IServerHost host;
        private readonly ILogger logger;
        private readonly AddInLoader<ServerAddInView> serverAddInLoader;
        /// <summary>
        /// Case-insensitive keys mean "Foo" and "foo" name the same add-in, so adding "foo" while
        /// "Foo" is loaded takes the replace path in AddServerAddIn.
        /// </summary>
        private readonly Dictionary<string, ServerAddInProxy> serverAddIns = new Dictionary<string, ServerAddInProxy>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Guards serverAddIns. C# lock is reentrant, so RemoveAllServerAddIns can read
        /// ServerAddIns while it already holds this lock.
        /// </summary>
        private readonly object serverAddInsLock = new object();
        #endregion

        #region constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ServerAddInsManager"/> class.
        /// </summary>
        /// <param name="addInLoaderSettings">The add-in loader settings.</param>
        /// <param name="host">The server host.</param>
        /// <param name="logger">The logger.</param>
        public ServerAddInsManager(ServerAddInLoaderSettings addInLoaderSettings, IServerHost host, ILogger logger)
        {
            // The loader is configured from the settings, initialized once here, and passed to
            // every proxy this manager creates.
            serverAddInLoader = new AddInLoader<ServerAddInView>
            {
                Logger = logger.GetLogger(),
                AddInsBasePath = addInLoaderSettings.AddInsBasePath,
                AddInsCachePath = addInLoaderSettings.AddInsCachePath,
                LoadAsProcess = addInLoaderSettings.LoadAsProcess,
                DownloadTimeout = addInLoaderSettings.DownloadTimeout
            };
            serverAddInLoader.Initialize();

            this.addInLoaderSettings = addInLoaderSettings;
            this.host = host;
            this.logger = logger;
        }
        #endregion

        #region properties

        /// <summary>
        /// Gets the add-ins.
        /// </summary>
        /// <value>The add-ins.</value>
        public ServerAddInProxy[] ServerAddIns
        {
            get
            {
                lock (serverAddInsLock)
                {
                    // Returns a copy, so callers can enumerate it while other threads add or
                    // remove add-ins.
                    return serverAddIns.Values.ToArray();
                }
            }
        }

        /// <summary>
        /// Obtains all client add-ins
        /// </summary>
        public ClientAddInInfo[] ClientAddIns
        {
            get
            {
                lock (serverAddInsLock)
                {
                    // Flattens the client add-ins of every loaded server add-in into one new
                    // array, which is empty when none are loaded.
                    var clientAddIns = new List<ClientAddInInfo>();
                    foreach (var serverAddIn in serverAddIns.Values)
                    {
                        clientAddIns.AddRange(serverAddIn.ClientAddIns);
                    }

                    return clientAddIns.ToArray();
                }
            }
        }

        #endregion

        #region public methods

        /// <summary>
        /// Adds the specified server add-in
        /// </summary>
        /// <param name="addInName">Name of the add-in</param>
        /// <param name="addInVersion">Version of the add-in.</param>
        /// <param name="downloadUri">Uri representing where the assembly is stored</param>
        /// <returns></returns>
        public ServerAddInProxy AddServerAddIn(string addInName, Version addInVersion, Uri downloadUri)
        {
            if (string.IsNullOrEmpty(addInName)) throw new ArgumentNullException("addInName");
            if (addInVersion == null) throw new ArgumentNullException("addInVersion");
            if (downloadUri == null) throw new ArgumentNullException("downloadUri");

            ServerAddInProxy serverAddIn;
            lock (serverAddInsLock)
            {
                // A matching name with an equal Version returns the loaded proxy without reloading
                // it. A different version first unloads and removes the old entry: with Foo 1.0
                // loaded and Foo 2.0 requested, the 1.0 proxy is unloaded and a new 2.0 proxy
                // takes the key.
                if (serverAddIns.ContainsKey(addInName))
                {
                    var serverAddInPx = serverAddIns[addInName];
                    if (serverAddInPx.Version == addInVersion)
                    {
                        logger.LogMessage(string.Format("AddIn {0} version {1} already loaded.", addInName, addInVersion), LogMessageType.Warning);
                        return serverAddInPx;
                    }

                    logger.LogMessage(string.Format("Changing AddIn {0} version {1} to version {2}", addInName, serverAddInPx.Version, addInVersion));

                    UnloadServerAddIn(serverAddInPx, true);
                }

                // Each add creates a new Id, so a replaced or re-added add-in never keeps its
                // earlier one. The data folder is AddInsDataPath, a backslash and the name.
                var settings = new ServerAddInSettings
                {
                    Id = Guid.NewGuid(),
                    Name = addInName,
                    Version = addInVersion,
                    DownloadUri = downloadUri,
                    StorageDirectory = addInLoaderSettings.AddInsDataPath + "\\" + addInName
                };

                if (!Directory.Exists(settings.StorageDirectory))
                {
                    Directory.CreateDirectory(settings.StorageDirectory);
                }

                // The proxy gets this manager's GetSetting, which resolves a name against the
                // loaded add-ins first and then against the host.
                serverAddIn = new ServerAddInProxy(settings, addInLoaderSettings, serverAddInLoader, host, logger.GetLogger())
                              {
                                  GetSettingDelegate = GetSetting
                              };
                // Client add-in events are re-raised with this manager as sender and the same
                // arguments.
                serverAddIn.ClientAddInAdded += (s, e) => ClientAddInAdded(this, e);
                serverAddIn.ClientAddInRemoved += (s, e) => ClientAddInRemoved(this, e);

                // UnloadServerAddIn detaches these two handlers again, so an unloaded proxy no
                // longer triggers reloads or mount-state forwarding.
                serverAddIn.TimeoutElapsed += OnServerAddInTimeoutElapsed;
                serverAddIn.MountsStateHasChanged += OnServerAddInMountsStateHasChanged;

                // The entry is registered before Load, so ServerAddIns and GetSetting already see
                // it while it loads.
                serverAddIns.Add(addInName, serverAddIn);
            }

            // Load and Start run outside the lock, so a slow load does not block other callers of
            // this manager.
            try
            {
                serverAddIn.Load();
                serverAddIn.Start();

                return serverAddIn;
            }
            catch (Exception ex)
            {
                // On failure the proxy is unloaded and removed under the lock, and null is
                // returned instead of rethrowing, so callers must check the result.
                logger.LogMessage(string.Format("An error occured loading {0} ({1})", serverAddIn.Name, serverAddIn.Id), LogMessageType.Error, ex);
                lock (serverAddInsLock)
                {
                    UnloadServerAddIn(serverAddIn, true);
                }
                return null;
            }
        }

        /// <summary>
        /// Removes the specified server add-in.
        /// </summary>
        /// <param name="addInName">Name of the add-in</param>
        public void RemoveServerAddIn(string addInName)
        {
            // Unknown names are ignored; otherwise the proxy is unloaded and removed from the
            // dictionary.
            lock (serverAddInsLock)
            {
                if (!serverAddIns.ContainsKey(addInName))
                {
                    return;
                }

                UnloadServerAddIn(serverAddIns[addInName], true);
            }
        }

        /// <summary>
        /// Removes all server add-ins.
        /// </summary>
        public void RemoveAllServerAddIns()
        {
            lock (serverAddInsLock)
            {
                // Each snapshot entry is unloaded with remove false, so the callbacks never change
                // serverAddIns; the single Clear afterwards drops every entry.
                Parallel.ForEach(ServerAddIns, addIn => UnloadServerAddIn(addIn, false));

                serverAddIns.Clear();
            }
        }

        /// <summary>
        /// Obtains the client add-in info having the specified identifier
        /// </summary>
        /// <param name="id">The identifier.</param>
        public ClientAddInInfo GetClientAddInInfoOrDefault(Guid id)
        {
            ClientAddInInfo result = null;
            lock (serverAddInsLock)
            {
                // Stops at the first server add-in whose client add-ins contain the Id; the result
                // stays null when nothing matches.
                foreach (var addIn in serverAddIns.Values)
                {
                    result = addIn.ClientAddIns.FirstOrDefault(addIn1 => addIn1.Id == id);
                    if (result != null)
                    {
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Obtains a setting
        /// </summary>
        /// <param name="addInName">Name of the add-in</param>
        /// <param name="settingName">Name of the setting</param>
        public string GetSetting(string addInName, string settingName)
        {
            // ServerAddIns holds the lock only while copying, so this match runs on a snapshot.
            // When no loaded add-in has the name (case ignored), the host answers instead.
            var serverAddIn = ServerAddIns.FirstOrDefault(addIn => string.Equals(addIn.Name, addInName, StringComparison.InvariantCultureIgnoreCase));
            return serverAddIn != null ? serverAddIn.GetSetting(settingName) : host.GetSetting(addInName, settingName);
        }

        #endregion

        #region private methods

        /// <summary>
        /// Callers passing remove true hold serverAddInsLock, because the dictionary is changed
        /// here. Handlers are detached before Unload, and the entry is removed before Unload runs,
        /// so the entry is gone even if Unload throws. Any exception is logged and swallowed.
        /// </summary>
        private void UnloadServerAddIn(ServerAddInProxy serverAddIn, bool remove)
        {
            try
            {
                serverAddIn.MountsStateHasChanged -= OnServerAddInMountsStateHasChanged;
                serverAddIn.TimeoutElapsed -= OnServerAddInTimeoutElapsed;

                // if the server add-in was the one who supplied the current 
                // mounts state notify to update the mount state
                if (serverAddIn.IsSupplierOfMountsState)
                {
                    // The handler is called directly because it was just detached from this proxy.
                    OnServerAddInMountsStateHasChanged(this, new MountsStateEventArgs(-1, -1));
                }

                if (remove)
                {
                    serverAddIns.Remove(serverAddIn.Name);
                }

                serverAddIn.Unload();
            }
            catch (Exception ex)
            {
                logger.LogMessage(string.Format("An error occured unloading {0} ({1})", serverAddIn.Name, serverAddIn.Id), LogMessageType.Error, ex);
            }
        }

        /// <summary>
        /// Re-raises a proxy's mount-state change with this manager as sender; the empty default
        /// delegate means no null check is needed.
        /// </summary>
        private void OnServerAddInMountsStateHasChanged(object sender, MountsStateEventArgs e)
        {
            MountsStateHasChanged(this, e);
        }

        private void OnServerAddInTimeoutElapsed(object sender, EventArgs e)
        {
            // The cast holds because AddServerAddIn is the only place that attaches this handler,
            // and it attaches it only to proxies.
            var serverAddIn = (ServerAddInProxy)sender;

            logger.LogMessage(string.Format("Reloading {0} ({1})", serverAddIn.Name, serverAddIn.Id));

            #region unload

            // A failed unload is logged only as a warning, and the reload goes on with the same
            // proxy, Id and settings.
            try
            {
                serverAddIn.Unload();
            }
            catch (Exception ex)
            {
                logger.LogMessage(string.Format("An error occured unloading {0} ({1})", serverAddIn.Name, serverAddIn.Id), LogMessageType.Warning, ex);
            }

            #endregion

            #region load

            // If reloading fails, the proxy is unloaded and removed under the lock, so it no
            // longer appears in ServerAddIns.
            try
            {
                serverAddIn.Load();
                serverAddIn.Start();
            }
            catch (Exception ex)
            {
                logger.LogMessage(string.Format("An error occured loading {0} ({1})", serverAddIn.Name, serverAddIn.Id), LogMessageType.Error, ex);
                lock (serverAddInsLock)
                {
                    UnloadServerAddIn(serverAddIn, true);
                }
            }

            #endregion
        }

        #endregion
    }
}
