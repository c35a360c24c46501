using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using NetTcpPortSharing;

namespace SolbeVex.Common.Wcf
{
    /// <summary>
    /// A service host for one service object that serves every call.
    /// </summary>
    public class ServiceHost<T> : ServiceHost
    {
        // Endpoint address -> private listen address, for the port sharing stand-in.
        private readonly Dictionary<Uri, Uri> sharedAddresses = new Dictionary<Uri, Uri>();

        public ServiceHost(T singleton, params Uri[] baseAddresses)
            : base(singleton, baseAddresses)
        {
            // Mono's ServiceHost leaves out the behavior attributes of the service class (such as
            // ErrorHandlerBehavior), which .NET adds itself.
            foreach (IServiceBehavior behavior in Description.ServiceType.GetCustomAttributes(typeof(IServiceBehavior), true))
            {
                if (!Description.Behaviors.Contains(behavior.GetType()))
                    Description.Behaviors.Add(behavior);
            }
        }

        /// <summary>
        /// Whether faults carry the server's exception details to the client; set before Open.
        /// </summary>
        public bool IncludeExceptionDetailInFaults
        {
            get
            {
                var debug = Description.Behaviors.Find<ServiceDebugBehavior>();
                return debug != null && debug.IncludeExceptionDetailInFaults;
            }
            set
            {
                var debug = Description.Behaviors.Find<ServiceDebugBehavior>();
                if (debug == null)
                {
                    debug = new ServiceDebugBehavior();
                    Description.Behaviors.Add(debug);
                }
                debug.IncludeExceptionDetailInFaults = value;
            }
        }

        /// <summary>
        /// Away from Windows, where Mono ignores port sharing, endpoints that share their port
        /// listen on a private port behind the PortSharing stand-in.
        /// </summary>
        protected override void OnOpening()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                foreach (ServiceEndpoint endpoint in Description.Endpoints)
                {
                    var binding = endpoint.Binding as NetTcpBinding;
                    if (binding == null || !binding.PortSharingEnabled)
                        continue;
                    Uri listenUri;
                    if (!sharedAddresses.TryGetValue(endpoint.Address.Uri, out listenUri))
                        sharedAddresses.Add(endpoint.Address.Uri, listenUri = PortSharing.Register(endpoint.Address.Uri));
                    endpoint.ListenUri = listenUri;
                }
            }
            base.OnOpening();
        }

        /// <summary>
        /// .NET matches a message's To address to an endpoint ignoring a trailing slash (clients
        /// call ".../StationService/name/"); Mono's filter doesn't, so away from Windows the
        /// endpoints get a filter that does.
        /// </summary>
        protected override void OnOpened()
        {
            base.OnOpened();
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                return;
            foreach (ChannelDispatcher channelDispatcher in ChannelDispatchers)
            {
                foreach (EndpointDispatcher endpointDispatcher in channelDispatcher.Endpoints)
                    endpointDispatcher.AddressFilter = new PathFilter(endpointDispatcher.EndpointAddress.Uri);
            }
        }

        private class PathFilter : MessageFilter
        {
            private readonly string path;

            public PathFilter(Uri address)
            {
                path = PathOf(address);
            }

            public override bool Match(Message message)
            {
                return message.Headers.To != null && string.Equals(PathOf(message.Headers.To), path, StringComparison.OrdinalIgnoreCase);
            }

            public override bool Match(MessageBuffer buffer)
            {
                using (var message = buffer.CreateMessage())
                    return Match(message);
            }

            private static string PathOf(Uri address)
            {
                return address.GetComponents(UriComponents.Path, UriFormat.Unescaped).TrimEnd('/');
            }
        }

        /// <summary>
        /// Away from Windows, Mono's Abort can end the process from a listener thread with an
        /// accept pending, so the host closes instead, and aborts only if closing fails.
        /// </summary>
        public new void Abort()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                try
                {
                    Close(TimeSpan.FromSeconds(5));
                    return;
                }
                catch (Exception)
                {
                }
            }
            base.Abort();
        }

        // Mono's ServiceHostBase.OnBeginClose (sealed) always throws NullReferenceException: the
        // asynchronous close runs Close on a delegate instead.
        private Action closing;

        public new IAsyncResult BeginClose(AsyncCallback callback, object state)
        {
            closing = Close;
            return closing.BeginInvoke(callback, state);
        }

        public new void EndClose(IAsyncResult result)
        {
            closing.EndInvoke(result);
        }

        protected override void OnClosed()
        {
            foreach (KeyValuePair<Uri, Uri> shared in sharedAddresses)
                PortSharing.Unregister(shared.Key, shared.Value);
            sharedAddresses.Clear();
            base.OnClosed();
        }
    }
}
