/*
 * Hosts a service instance on one net.tcp endpoint per registered endpoint id, each at that id's
 * server base URL plus Path. Callers set Service and Path, add ids, then call StartServiceHost;
 * Stop or Dispose aborts the host.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using SolbeVex.Common.Wcf.Settings;

namespace SolbeVex.Common.Wcf.Proxies
{

    public class WcfServerProxy<T> :IDisposable where T:class
    {
        /// <summary>
        /// The disposed flag makes Stop run at most once through Dispose; later calls return at
        /// once.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;

            disposed = true;
            Stop();
        }



        #region Constructors

        protected WcfServerProxy()
        {
            EndpointIds = new List<Guid>();
        }
        #endregion

        #region Locals

        private bool disposed;
        #endregion

        #region Properties

        public T Service { get; set; }
        public string Path { get; set; }

        public ServiceHost<T> ServiceHost { get; set; }
        protected List<Guid> EndpointIds { get; private set; }
        protected bool IsDisposed { get { return disposed; } }

        #endregion

        #region IWcfServer Members

        public void AddEndpointId(Guid endpointId)
        {
            EndpointIds.Add(endpointId);
        }

        public void AddEndpointIds(IEnumerable<Guid> endpointIds)
        {
            EndpointIds.AddRange(endpointIds);
        }

        /// <summary>
        /// Both checks run before any host is built; an empty Path or a null Service throws
        /// MemberAccessException.
        /// </summary>
        public void StartServiceHost()
        {
            if (string.IsNullOrEmpty(Path))
                throw new MemberAccessException("The Path property must be set before calling StartServiceHost");
            if (Service == null)
                throw new MemberAccessException("The Service property must be set before calling StartServiceHost");

            
            ServiceHost = new ServiceHost<T>(Service);


            // The loop reads the ids only at this point, so ids added later get no endpoint unless
            // StartServiceHost runs again; duplicate ids are kept, and each one makes its own
            // AddServiceEndpoint call.
            foreach (Guid endpoint in EndpointIds)
            {
                
                ServiceHost.AddServiceEndpoint(typeof(T),
                                                       WcfCommonSettings.NetTcpBinding(),
                                                       WcfCommonSettings.ServerBaseUrl(endpoint) + Path);
            }

            ServiceHost.IncludeExceptionDetailInFaults = true;
            ServiceHost.Open();
        }

        public virtual void Stop()
        {
            // ServiceHost is null until StartServiceHost has run; nothing to stop then.
            if (ServiceHost != null)
                ServiceHost.Abort();
        }

        #endregion
    }
}
