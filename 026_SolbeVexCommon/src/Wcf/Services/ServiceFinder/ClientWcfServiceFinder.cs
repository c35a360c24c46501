namespace SolbeVex.Common.Wcf.Services.ServiceFinder
{
	using System;

	using Events;
	using Logging;
	using Common.Logging.Logger;
	using Proxies;
    using Settings;

	/// <summary>
	/// The client wcf service finder.
	/// </summary>
	public class ClientWcfServiceFinder : WcfDuplexClientProxy<IWcfServiceFinder>, IWcfServiceFinder, IWcfServiceFinderCallback
	{
		#region Fields

		/// <summary>
		/// The thread-safe wrapper around the service.
		/// </summary>
		private ClientWcfServiceFinderSafe SafeService;

		#endregion
        
		#region Events

		/// <summary>
		/// Occurs when a service is added to the list of compatible services.
		/// </summary>
		public event EventHandler<WcfServiceEventArgs> ServiceAdded = delegate { };

		/// <summary>
		/// Occurs when a service is removed from list of compatible services
		/// </summary>
		public event EventHandler<WcfServiceEventArgs> ServiceRemoved = delegate { };

		#endregion

		#region Public Functions

		/// <summary>
		/// Registers this object as the duplex callback, so the server's AddService and
		/// RemoveService notifications land on the methods below and surface as the ServiceAdded
		/// and ServiceRemoved events.
		/// </summary>
		public override void StartUp(WcfClientSettings settings, string path)
		{
            StartService<IWcfServiceFinderCallback>(settings, path, this);
		}

		/// <summary>
		/// Opens the connection to the Wcf Server's service. It will add a callback to be associated
		/// with a connection to store the connection information and keep it throughout the lifetime
		/// of the process.
		/// </summary>
		/// <remarks>
		/// The point of using this as an Open/Close pair of functions will be done when WcfCommunication
		/// classes have to be re-implemented.
		/// </remarks>
		public void Open()
		{
            // Valid only after OnNewChannelCreated has built SafeService; until then SafeService
            // is null and Open, Close and CheckPulse throw a NullReferenceException.
            this.SafeService.Open();
		}

		/// <summary>
		/// Closes this instance.
		/// </summary>
		/// <remarks>
		/// The point of using this as an Open/Close pair of functions will be done when WcfCommunication
		/// classes have to be re-implemented.
		/// </remarks>
		public void Close()
		{
            this.SafeService.Close();
		}

		/// <summary>
		/// A small function used to ping the server to see if communication still exists. This function is called
		/// by the heartbeat thread of <see cref="WcfClientProxyBase{TContract}"/>
		/// </summary>
		public void CheckPulse()
		{
            this.SafeService.CheckPulse();
        }

		/// <summary>
		/// Small pass-through function to notify the WcfServiceFinder that there has been a new service added.
		/// </summary>
		/// <param name="type">
		/// The type of the service added.
		/// </param>
		/// <param name="path">
		/// The path of the service added.
		/// </param>
		/// <remarks>
		/// This function also notifies any recipient of a <see cref="ServiceAdded"/> event.
		/// </remarks>
		public void AddService(string type, string path)
		{
			// Both events start with an empty handler, so raising them needs no null check even
			// when nobody has subscribed.
			ServiceAdded(this, new WcfServiceEventArgs(type, path));
		}

		/// <summary>
		/// Small pass-through function to notify the WcfServiceFinder that there is a service that has been removed
		/// </summary>
		/// <param name="type">
		/// The type of the service removed.
		/// </param>
		/// <param name="path">
		/// The path of the service removed.
		/// </param>
		/// <remarks>
		/// This function also notifies any recipient of a <see cref="ServiceRemoved"/> event.
		/// </remarks>
		public void RemoveService(string type, string path)
		{
			ServiceRemoved(this, new WcfServiceEventArgs(type, path));
		}

		#endregion

		#region Overrides

		/// <summary>
		/// a small override of <see cref="WcfClientProxyBase{TContract}"/>'s implementation. If the service is successfully established,
		/// this function becomes invoked. Its purpose is to create a thread-safe proxy for the service. 
		/// </summary>
		/// <param name="sender">Ignored object parameter.</param>
		/// <param name="e">Ignored <see cref="EventArgs"/> parameter.</param> 
		protected override void OnNewChannelCreated(object sender, EventArgs e)
		{
			// The base call opens the service first. The wrapper is then rebuilt for each new
			// channel so it never keeps the proxy of an earlier one.
			base.OnNewChannelCreated(sender, e);

            // Makes sure what we're not going to be using a null service.
            this.SafeService = new ClientWcfServiceFinderSafe(this.Service);
            // The wrapper gets a logger named after itself rather than the default no-op one.
            this.SafeService.Logger = this.Logger.GetLogger(this.SafeService);
		}

		#endregion
	}

	/// <summary>
	/// A sub class of SafeWcfService for the service finder.
	/// </summary>
	internal class ClientWcfServiceFinderSafe : SafeWcfService<IWcfServiceFinder>
	{
		public ClientWcfServiceFinderSafe(IWcfServiceFinder service) : base(service)
		{
		}
	}
}
