namespace SolbeVex.Common.Wcf.Services.ServiceFinder
{
	using System;
	using System.Collections.Generic;
	using System.ServiceModel;
	using System.ServiceModel.Channels;

	using Proxies;
	using Threading;

	/// <summary>
	/// A collection of WCF: Duplex Servers that are compatible with the CommonServices, so all the nodes in
	/// a streaming network all run the same code. This is to facilitate allowing one application to communicate
	/// with the other and utilize their functions. This is mainly used in processes.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext =false)]
	public class WcfServiceFinder : DuplexWcfServerProxy<IWcfServiceFinder, IWcfServiceFinderCallback>, IWcfServiceFinder, IWcfServiceFinderCallback
	{
		#region Fields

		/// <summary>
		/// Holds a dictionary of the type to a list of names that are compatible.
		/// </summary>
		private readonly Dictionary<string, List<string>> serviceListLookUp;

	    /// <summary>
	    /// Every read and write of serviceListLookUp is made under this lock, taken with the
	    /// one-minute lockTimeout.
	    /// </summary>
	    private readonly TimeoutLock timeoutLock = new TimeoutLock();

        private readonly TimeSpan lockTimeout = TimeSpan.FromMinutes(1);

		#endregion

		public WcfServiceFinder()
		{
			this.serviceListLookUp = new Dictionary<string, List<string>>();
			// The finder is its own service implementation.
			this.Service = this;
		    this.Path = SolbeVex.Common.Wcf.Services.CommonServiceNames.ServiceFinder;
		}

		#region Functions

		/// <summary>
		/// Adds a service to the list of compatible services.
		/// </summary>
		/// <param name="type">
		/// The type of service to be added.
		/// </param>
		/// <param name="serviceId">
		/// The ID of the service to be added.
		/// </param>
		public void AddService(string type, string serviceId)
		{
            using (this.timeoutLock.Lock(this.lockTimeout))
            {
                if (!this.serviceListLookUp.ContainsKey(type))
                {
                    this.serviceListLookUp.Add(type, new List<string>());
                }

                // Duplicates are kept: adding the same id twice stores it twice, and each
                // RemoveService call takes out only one copy.
                this.serviceListLookUp[type].Add(serviceId);

                // Clients are notified while the lock is still held, so they see changes in the
                // same order the list changed.
                this.CallbackAction(callback =>
                {
                    callback.AddService(type, serviceId);
            });
            }
        }
        
		/// <summary>
		/// Removes a service from the list of available services
		/// </summary>
		/// <param name="type">
		/// The type of service to be removed.
		/// </param>
		/// <param name="path">
		/// The path of the service to be removed.
		/// </param>
		public void RemoveService(string type, string path)
		{
	        using (this.timeoutLock.Lock(this.lockTimeout))
			{
				// An unknown type is a no-op and notifies nobody.
				if (!this.serviceListLookUp.ContainsKey(type))
				{
					return;
				}

				// A path that is not listed removes nothing, but clients are still told of the
				// removal.
				this.serviceListLookUp[type].Remove(path);

				// Empty lists are dropped, so a type stays a key only while it has at least one
				// entry.
				if (this.serviceListLookUp[type].Count == 0)
				{
					this.serviceListLookUp.Remove(type);
				}

                this.CallbackAction(callback =>
                {
                    callback.RemoveService(type, path);
            });
			}
		}

		/// <summary>
		/// Opens the WcfServiceFinder by pulling any services already in the queue and adding to them the
		/// clients. Also, it adds the client.
		/// </summary>
		public void Open()
		{
			// Known services are replayed to the caller before it joins the callback list, both
			// under the lock that AddService and RemoveService take, so existing ones arrive from
			// this replay and later ones through their callbacks.
			using (this.timeoutLock.Lock(this.lockTimeout))
			{
				this.AddServicesToClient();
				this.AddCallback();
			}
		}

		/// <summary>
		/// Small function that simply pulls all the services from the List and adds them to the client
		/// </summary>
		private void AddServicesToClient()
	    {
	        using (this.timeoutLock.Lock(this.lockTimeout))
			{
				if (this.serviceListLookUp == null || this.serviceListLookUp.Count == 0)
				{
					return;
				}

                // Must run inside a WCF operation call, since the caller's channel comes from
                // OperationContext.Current; only the calling client receives the replay.
                IWcfServiceFinderCallback callback = OperationContext.Current.GetCallbackChannel<IWcfServiceFinderCallback>();
				foreach (KeyValuePair<string, List<string>> keyValue in this.serviceListLookUp)
				{
					string type = keyValue.Key;
					foreach (string path in keyValue.Value)
					{
                        callback.AddService(type, path);
					}
				}
			}
		}

		/// <summary>
		/// A small closing function that removes the conection's associated callback.
		/// </summary>
		public void Close()
		{
			this.RemoveCallback();
		}

		/// <summary>
		/// A small function used to ping the server to see if communication still exists. This function is called
		/// by the heartbeat thread of <see cref="WcfClientProxyBase{TContract}"/>
		/// </summary>
		public void CheckPulse()
		{
		}

		#endregion
	}
}
