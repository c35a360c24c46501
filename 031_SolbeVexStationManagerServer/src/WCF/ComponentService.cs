/*
 * Exposes the Station Manager's client components to connected callers over WCF, as one shared
 * instance that accepts concurrent calls. A caller registers its duplex callback channel with
 * Open, which stores the caller's Windows identity, pushes the last known mount counts and
 * announces the client add-ins; Close reverses this. After Start subscribes to the add-ins
 * controller, add-in and mount events are broadcast to every registered callback. Each add-in
 * notice is sent only if the stored identity belongs to one of that add-in's user groups. The
 * callback dictionary is guarded by syncRoot, and callbacks that throw during a broadcast are
 * aborted and dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Permissions;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;
using SolbeVex.Component.Server.AddIn.HostViews.Data;
using SolbeVex.Common.Collections;
using SolbeVex.Common.Threading;
using SolbeVex.Common.Wcf;
using SolbeVex.Common.Wcf.Attributes;
using SolbeVex.Server.HostBase;
using SolbeVex.StationManagerServer.Config;
using WindowsSignIn;

namespace SolbeVex.StationManagerServer.WCF
{
    using StationManagerCommonLibs.WcfServices;

    [ErrorHandlerBehavior]
    [EnforcePrincipalPermissions]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class ComponentService : IComponentService
    {
        private readonly AddInsController addInsController;
        /// <summary>
        /// Maps each registered callback channel to the identity captured at Open.
        /// CheckClientAddInUsePermitted reads that identity, so a channel must be registered before
        /// any add-in notice is sent to it.
        /// </summary>
        private readonly Dictionary<IComponentServiceCallback, WindowsIdentity> callbacks = new Dictionary<IComponentServiceCallback, WindowsIdentity>(new CallbackChannelComparer<IComponentServiceCallback>());
        private readonly object syncRoot = new object();
        private readonly DispatcherSynchronizer dispatcher = new DispatcherSynchronizer("ComponentService Dispatcher", ApartmentState.STA);

        private readonly IServerHost host;
        private readonly Guid instanceId;
        private readonly StationManagerConfig config;
        /// <summary>
        /// Both counts start at -1, the same value Close sends to mean no mount status.
        /// OnMountsStateHasChanged overwrites them, and Open sends the latest values to new
        /// callers.
        /// </summary>
        private int currentNumberOfStreamingMounts;
        private int currentTotalNumberOfMounts;

        public ComponentService(AddInsController addInsController, StationManagerConfig config, IServerHost host, Guid instanceId)
        {
            this.addInsController = addInsController;
            this.config = config;
            this.host = host;
            this.instanceId = instanceId;
            this.currentNumberOfStreamingMounts = -1;
            this.currentTotalNumberOfMounts = -1;
        }

        #region IComponentService Members

        /// <summary>
        /// Several PrincipalPermission demands on one method are combined, so membership in any one
        /// of the three groups is enough. Operations that carry only the administrators demand
        /// require that group.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Administrators")]
        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Users")]
        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Screeners")]
        public Guid? GetHostId()
        {
            return this.instanceId;
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Administrators")]
        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Users")]
        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Screeners")]
        public void Open()
        {
            IComponentServiceCallback callback = OperationContext.Current.GetCallbackChannel<IComponentServiceCallback>();

            // Holding syncRoot for the whole registration keeps a concurrent broadcast from
            // copying the key list while the initial state is being sent.
            lock (this.syncRoot)
            {
                // A repeated Open on a channel that is already registered returns without
                // resending the initial state. Registration must come before the add-in notices
                // below, because the permission check looks up this channel's identity in
                // callbacks.
                if (this.callbacks.ContainsKey(callback))
                {
                    return;
                }

                // Register callback.
                this.callbacks.Add(callback, SignIn.CallerIdentity);

                // Send inital stream info.
                callback.OnStreamStatusChanged(this.currentTotalNumberOfMounts, this.currentNumberOfStreamingMounts);

                // Send client add in information.
                this.addInsController.ClientAddIns.ForEach(clientAddIn => this.NotifyClientAddInAdded(callback, clientAddIn));
            }
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Administrators")]
        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Users")]
        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Screeners")]
        public void Close()
        {
            lock (this.syncRoot)
            {
                IComponentServiceCallback callback = OperationContext.Current.GetCallbackChannel<IComponentServiceCallback>();

                // The -1 counts and the removal notices go out before unregistering, because the
                // permission check needs the channel's entry; finally removes the entry even when
                // the client channel throws. For a channel that never called Open, the identity
                // lookup throws KeyNotFoundException if any client add-in exists, and the
                // exception propagates after a removal that finds nothing.
                try
                {
                    // Notify client that it can no longer see mount status.
                    callback.OnStreamStatusChanged(-1, -1);

                    // Notify client addins are removed.
                    this.addInsController.ClientAddIns.ForEach(clientAddIn => this.NotifyClientAddInRemoved(callback, clientAddIn));
                }
                finally
                {
                    // Unregister.
                    this.callbacks.Remove(callback);
                }
            }
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Administrators")]
        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Users")]
        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Screeners")]
        public Version QueryContractVersion(Version clientVersion)
        {
            // clientVersion is not consulted; every caller is told 2.0.
            return new Version(2, 0);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Administrators")]
        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Users")]
        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Screeners")]
        public bool IsAdministrator()
        {
            // Checks the principal of the current call's thread, not the identity stored at Open.
            return Thread.CurrentPrincipal.IsInRole("ALREDOR-Client-Administrators");
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Administrators")]
        public void ForceUpdateComponent(Guid instanceId)
        {
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Administrators")]
        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Users")]
        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Screeners")]
        public string GetComponentName(Guid instanceId)
        {
            lock (this.syncRoot)
            {
                // Returns null when no add-in has this id; the version and URI queries below use
                // the same lookup.
                ClientAddInInfo clientAddInInfo = this.addInsController.GetClientAddInInfoOrDefault(instanceId);

                if (clientAddInInfo != null)
                {
                    return clientAddInInfo.Name;
                }
            }

            return null;
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Administrators")]
        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Users")]
        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Screeners")]
        public System.Version GetComponentVersion(Guid instanceId)
        {
            lock (this.syncRoot)
            {
                ClientAddInInfo clientAddInInfo = this.addInsController.GetClientAddInInfoOrDefault(instanceId);

                if (clientAddInInfo != null)
                {
                    return clientAddInInfo.Version;
                }
            }

            return null;
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Administrators")]
        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Users")]
        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Screeners")]
        public System.Uri GetComponentUri(Guid instanceId)
        {
            lock (this.syncRoot)
            {
                ClientAddInInfo clientAddInInfo = this.addInsController.GetClientAddInInfoOrDefault(instanceId);

                if (clientAddInInfo != null)
                {
                    return clientAddInInfo.PackageUri;
                }
            }

            return null;
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Administrators")]
        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Users")]
        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Screeners")]
        public List<string> GetStationNames()
        {
            List<string> stationNames = new List<string>();

            lock (this.syncRoot)
            {
                // The config's own reader lock guards the station list. Names are copied into a
                // new list so the caller never holds the live collection.
                using (ReaderLock readerLock = new ReaderLock(this.config.SyncRoot))
                {
                    stationNames.AddRange(this.config.Stations.Cast<StationConfig>().Select(station => station.Name));
                }
            }

            return stationNames;
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Administrators")]
        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Users")]
        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Screeners")]
        public string GetServiceEndpoint(string serviceName)
        {
            return this.config.GetServiceEndpoint(serviceName);
        }

        #endregion

        #region IComponentHost Members

        public void Start()
        {
            // The dispatcher is started before the handlers are attached, and Stop stops it before
            // detaching them.
            this.dispatcher.Start();

            this.addInsController.ClientAddInAdded += this.OnClientAddInAdded;
            this.addInsController.ClientAddInRemoved += this.OnClientAddInRemoved;
            this.addInsController.MountsStateHasChanged += this.OnMountsStateHasChanged;
        }

        public void Stop()
        {
            this.dispatcher.Stop();

            this.addInsController.ClientAddInAdded -= this.OnClientAddInAdded;
            this.addInsController.ClientAddInRemoved -= this.OnClientAddInRemoved;
            this.addInsController.MountsStateHasChanged -= this.OnMountsStateHasChanged;

            lock (this.syncRoot)
            {
                // Registered clients are dropped without the notices Close sends, so a client that
                // wants updates after a later Start has to call Open again.
                this.callbacks.Clear();
            }
        }

        #endregion

        private void OnClientAddInAdded(object sender, ClientAddInInfoEventArgs e)
        {
            this.CallbackAction(cb => this.NotifyClientAddInAdded(cb, e.ClientAddIn));
        }

        private void OnClientAddInRemoved(object sender, ClientAddInInfoEventArgs e)
        {
            this.CallbackAction(cb => this.NotifyClientAddInRemoved(cb, e.ClientAddIn));
        }

        private void OnMountsStateHasChanged(object sender, MountsStateEventArgs e)
        {
            // The counts are stored outside syncRoot and sent with the total first and the
            // streaming count second, the same argument order Open uses.
            this.currentNumberOfStreamingMounts = e.NumberOfStreamingMounts;
            this.currentTotalNumberOfMounts = e.TotalNumberOfMounts;
            this.CallbackAction(cb => cb.OnStreamStatusChanged(e.TotalNumberOfMounts, e.NumberOfStreamingMounts));
        }

        private void NotifyClientAddInAdded(IComponentServiceCallback callback, ClientAddInInfo clientAddIn)
        {
            if (this.CheckClientAddInUsePermitted(callback, clientAddIn.UserGroups))
            {
                callback.OnComponentAdded(clientAddIn.Id, clientAddIn.Name, clientAddIn.Version, clientAddIn.PackageUri);
            }
        }

        private void NotifyClientAddInRemoved(IComponentServiceCallback callback, ClientAddInInfo clientAddIn)
        {
            if (this.CheckClientAddInUsePermitted(callback, clientAddIn.UserGroups))
            {
                callback.OnComponentRemoved(clientAddIn.Id);
            }
        }

        private bool CheckClientAddInUsePermitted(IComponentServiceCallback callback, IEnumerable<string> componentPermittedGroups)
        {
            IPrincipal clientPrinicpal = SignIn.GetPrincipal(callbacks[callback]);

            // Any returns false on an empty group list, so an add-in with no user groups is
            // announced to no one. For groups {A, B} and a caller in B the result is true.
            return componentPermittedGroups.Any(clientPrinicpal.IsInRole);
        }

        private void CallbackAction(Action<IComponentServiceCallback> action)
        {
            List<IComponentServiceCallback> cachedCallbacks;

            // The key list is copied under the lock and the callbacks run outside it, so a slow
            // client doesn't hold up Open, Close or other broadcasts.
            lock (this.syncRoot)
            {
                cachedCallbacks = new List<IComponentServiceCallback>(this.callbacks.Keys);
            }

            // Iterating backwards lets RemoveAt(i) drop each successful callback without shifting
            // the indexes still to be visited. Afterwards the list holds only the callbacks that
            // threw. With three callbacks where only the middle one throws, the list ends as that
            // one callback.
            for (int i = cachedCallbacks.Count - 1; i >= 0; i--)
            {
                try
                {
                    action(cachedCallbacks[i]);
                    cachedCallbacks.RemoveAt(i);
                }
                catch
                {
                    // A failing channel is aborted, and errors from Abort are swallowed so that
                    // one broken client cannot stop the broadcast.
                    try
                    {
                        ((ICommunicationObject)cachedCallbacks[i]).Abort();
                    }
                    catch
                    {
                    }
                }
            }

            lock (this.syncRoot)
            {
                // Failed callbacks are unregistered so later broadcasts skip them. One that Close
                // has already removed is simply not found.
                cachedCallbacks.ForEach(callback => this.callbacks.Remove(callback));
            }
        }
    }
}
