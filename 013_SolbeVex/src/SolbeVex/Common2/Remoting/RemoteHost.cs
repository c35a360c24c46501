/*
 * Creates a separate application domain, builds an object inside it, casts the returned proxy to T
 * and exposes it through Instance until the host is disposed. Every constructor funnels into the
 * four-argument one. The others default the base directory to the current domain's application
 * base, the assembly and type name to T's own, and shadow copying to on. Dispose disposes the
 * remote object if it is IDisposable, then unloads the domain, so Instance must not be used
 * afterwards.
 */
using System;
using System.Security.Policy;
using System.Windows.Forms;

namespace SolbeVex.Common2.Remoting
{
    public class RemoteHost<T> : IDisposable
    {
        private readonly AppDomain appDomain;

        private bool isDisposed;

        #region Constructors

        public RemoteHost(string appBasePath, string assemblyName, string typeName, bool shadow)
        {
            // The GUID suffix gives each host a distinct domain name even when several load the
            // same assembly; the last argument switches shadow copying of the domain's assemblies
            // on or off.
            appDomain = AppDomain.CreateDomain(assemblyName + "-" + Guid.NewGuid(), null, appBasePath, "", shadow);
            this.Instance = (T)appDomain.CreateInstanceAndUnwrap(assemblyName, typeName);
        }

        public RemoteHost(string appBasePath, string assemblyName, string typeName)
            : this(appBasePath, assemblyName, typeName, true)
        {
        }

        public RemoteHost(string assemblyName, string typeName, bool shadow)
            : this(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, assemblyName, typeName, shadow)
        {
        }

        public RemoteHost(string assemblyName, string typeName)
            : this(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, assemblyName, typeName, true)
        {
        }

        public RemoteHost(bool shadow)
            : this(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, typeof(T).Assembly.FullName, typeof(T).FullName, shadow)
        {
        }

        public RemoteHost()
            : this(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, typeof(T).Assembly.FullName, typeof(T).FullName, true)
        {
        }

        #endregion

        #region Properties

        public T Instance { get; private set; }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls return without touching the remote object or
            // the domain a second time.
            if (isDisposed)
                return;
            if (disposing)
            {
                // The remote object is disposed before its domain is unloaded, because after the
                // unload the proxy can no longer reach it.
                var disposable = this.Instance as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
                try
                {
                    // Any exception from unloading is swallowed, so disposal always finishes and
                    // the host is marked disposed.
                    AppDomain.Unload(appDomain);
                }
                catch (Exception)
                {
                }
            }

            isDisposed = true;
        }
        #endregion
    }
}
