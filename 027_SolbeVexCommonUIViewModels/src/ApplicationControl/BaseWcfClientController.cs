using System;
using System.Collections.Generic;
using SolbeVex.Common.Initialization;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Wcf.Events;
using SolbeVex.Common.Wcf.Services;
using SolbeVex.Common.Wcf.Services.ServiceFinder;
using SolbeVex.Common.Wcf.Settings;

namespace SolbeVex.Common.UI.ApplicationControl
{
    /// <summary>
    /// Follows the services a component announces through its WcfServiceFinder: for each service
    /// type registered with AddServiceManagementCallbacks, the add callback gets the path of each
    /// service that appears (those already there arrive when the finder connects) and the remove
    /// callback the path of each that goes. When the finder's connection faults, ClearServices
    /// forgets them all; the finder announces them again once it has reconnected.
    /// </summary>
    public abstract class BaseWcfClientController : BaseMediator, IDisposable
    {
        private readonly Dictionary<string, Tuple<Action<string>, Action<string>>> callbacks = new Dictionary<string, Tuple<Action<string>, Action<string>>>();
        private ClientWcfServiceFinder serviceFinder;

        [RequiredProperty]
        public WcfClientSettings Settings { get; set; }

        public override void Initialize()
        {
            base.Initialize();

            serviceFinder = new ClientWcfServiceFinder();
            serviceFinder.Logger = Logger.GetLogger(serviceFinder);
            serviceFinder.ServiceAdded += OnServiceAdded;
            serviceFinder.ServiceRemoved += OnServiceRemoved;
            serviceFinder.ChannelFaulted += OnServiceFinderFaulted;
            serviceFinder.StartUp(Settings, CommonServiceNames.ServiceFinder);
        }

        /// <summary>
        /// Stops following the services; later calls do nothing.
        /// </summary>
        public virtual void Dispose()
        {
            var finder = serviceFinder;
            serviceFinder = null;
            if (finder == null)
            {
                return;
            }

            finder.ServiceAdded -= OnServiceAdded;
            finder.ServiceRemoved -= OnServiceRemoved;
            finder.ChannelFaulted -= OnServiceFinderFaulted;
            finder.Dispose();
        }

        protected void AddServiceManagementCallbacks(string serviceType, Action<string> addService, Action<string> removeService)
        {
            callbacks.Add(serviceType, Tuple.Create(addService, removeService));
        }

        /// <summary>
        /// Forgets every service followed so far.
        /// </summary>
        protected virtual void ClearServices()
        {
        }

        private void OnServiceAdded(object sender, WcfServiceEventArgs e)
        {
            Tuple<Action<string>, Action<string>> serviceCallbacks;
            if (callbacks.TryGetValue(e.Type, out serviceCallbacks))
            {
                Run(serviceCallbacks.Item1, "add", e);
            }
        }

        private void OnServiceRemoved(object sender, WcfServiceEventArgs e)
        {
            Tuple<Action<string>, Action<string>> serviceCallbacks;
            if (callbacks.TryGetValue(e.Type, out serviceCallbacks))
            {
                Run(serviceCallbacks.Item2, "remove", e);
            }
        }

        private void OnServiceFinderFaulted(object sender, EventArgs e)
        {
            Logger.LogMessage("Connection to the service finder lost; forgetting its services.", LogMessageType.Warning);
            ClearServices();
        }

        /// <summary>
        /// The callbacks run on the finder's callback thread: a failure is logged, not sent back
        /// to the server.
        /// </summary>
        private void Run(Action<string> callback, string operation, WcfServiceEventArgs e)
        {
            try
            {
                callback(e.Path);
            }
            catch (Exception exception)
            {
                Logger.LogMessage("Cannot {0} service {1} {2}", LogMessageType.Error, exception, operation, e.Type, e.Path);
            }
        }
    }
}
