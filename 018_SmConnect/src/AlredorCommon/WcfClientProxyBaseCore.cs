/*
 * Base for WCF client proxies that create their channel lazily and replace it when it goes bad.
 * The Service getter, under a lock, checks the factory state. When there is no channel or it is
 * faulted, the getter raises ChannelFaulted and calls CreateChannel. CreateChannel aborts the old
 * channel, asks the derived CreateChannelFactory for a factory, aborts the previous factory if it
 * was replaced, creates a channel and raises NewChannelCreated, which the constructor wires to
 * OnNewChannelCreated. WcfDuplexClientProxy supplies the factory from settings stored by
 * StartService. Shutdown aborts the factory and the channel.
 */
namespace SmConnect.AlredorCommon
{
	using System;
	using System.ServiceModel;
	using System.ServiceModel.Description;
	using SolbeVex.Common.AppFramework;
	using SolbeVex.Common.Logging.Logger;
	using SolbeVex.Common.Logging;

	public abstract class WcfClientProxyBaseCore<TContract> : IDisposable
		where TContract : class
	{
		public event EventHandler NewChannelCreated = delegate {  };
		public event EventHandler ChannelFaulted = delegate {  };
		public event ExceptionEventHandler ExceptionOccurred = delegate { };
		private bool disposed;
		private readonly object wcfServiceLock = new object();
		/// <summary>
		/// True when the last CreateChannel attempt succeeded. CreateChannel and OnChannelFaulted
		/// use it so a run of failures is logged once.
		/// </summary>
		private bool createChannelSucceed = true;
		private TContract wcfService;
		private ICommunicationObject channel;
		private ChannelFactory<TContract> channelFactory;

		protected WcfClientProxyBaseCore()
		{
			// Because this is wired in the constructor, the derived OnNewChannelCreated runs after
			// every successful channel creation, including replacements.
			NewChannelCreated    += OnNewChannelCreated;
			CommunicationFaulted =  false;
			Logger               =  new NullLogger();
		}

		public virtual void Dispose()
		{
			if (disposed)
				return;

			// Set before Shutdown so fault and exception handlers triggered while aborting stay
			// silent.
			disposed = true;
			Shutdown();
		}

		public Guid InstanceId { get; protected set; }

		public ILogger Logger { get; set; }

		protected bool CommunicationFaulted { get; set; }

		public ChannelFactory<TContract> ChannelFactory
		{
			get
			{
				return channelFactory;
			}
			protected set
			{
				channelFactory = value;

				if (channelFactory == null)
					return;

				// Every factory assigned here gets the fault logger attached.
				channelFactory.Faulted += OnChannelFactoryFaulted;
			}
		}

		/// <summary>
		/// Retrieves and maintains the state of the underlying service channel.
		/// </summary>
		protected TContract Service
		{
			get
			{
				var isFaulted = false;

				lock (wcfServiceLock)
				{
					// The check and the rebuild both happen inside the lock, so concurrent callers
					// rebuild the channel only once.
					isFaulted = IsChannelFaulted();

					if ((wcfService == null) || isFaulted)
					{
						if (isFaulted)
							ChannelFaulted(this, new EventArgs());

						CreateChannel();
					}

					// If creation failed, wcfService keeps its previous value, which is null on
					// first use.
					return wcfService;
				}
			}
		}

		public virtual void Shutdown()
		{
			if (ChannelFactory != null)
			{
				ChannelFactory.Abort();
				ChannelFactory = null;
			}

			// The field is cleared before aborting, so a later Service read builds a new channel
			// instead of returning the aborted one.
			var communicationObject = wcfService as ICommunicationObject;
			wcfService              = default(TContract);

			communicationObject?.Abort();

			CommunicationFaulted = false;
		}

		protected virtual void CreateChannel()
		{
			// Trace of repeated attempts. Attempt 1 fails: it logs "Creating", then the error, and
			// the flag becomes false. Attempt 2 fails: it logs nothing. Attempt 3 succeeds: it
			// logs "Created" and the flag becomes true again.
			if (createChannelSucceed)
				Logger.LogMessage("Creating new Channel.", LogMessageType.Info);

			try
			{
				if (channel != null)
				{
					// The old channel is unhooked before the abort so it no longer reports faults
					// to this proxy.
					channel.Faulted -= OnChannelFaulted;
					channel.Abort();
				}

				CommunicationFaulted =  false;

				ChannelFactory<TContract> oldChannelFactory = ChannelFactory;
				CreateChannelFactory();
				// The old factory is aborted only when the derived class actually produced a
				// different instance.
				if (oldChannelFactory != null && !ReferenceEquals(oldChannelFactory, ChannelFactory))
					oldChannelFactory.Abort();

				wcfService           =  ChannelFactory.CreateChannel();
				// WCF channel proxies implement ICommunicationObject, which allows the Faulted
				// subscription.
				channel              =  (ICommunicationObject) wcfService;
				channel.Faulted      += OnChannelFaulted;

				// When reached from the Service getter, subscribers run while wcfServiceLock is
				// held.
				NewChannelCreated(this, EventArgs.Empty);

				if (!createChannelSucceed)
					Logger.LogMessage("Created new Channel.", LogMessageType.Info);

				createChannelSucceed = true;
			}
			catch (Exception e)
			{
				// Only the first failure in a run is logged. Later ones return quietly with the
				// flag already false.
				if (!createChannelSucceed)
					return;

				Logger.LogMessage("Failed creating new Channel.", LogMessageType.Error, e);

				createChannelSucceed = false;
			}
		}

		protected static bool IsCommunicationException(Exception ex)
		{
			return ex is CommunicationException;
		}

		protected void SetNetworkCredentials(string userName, string password, string domain)
		{
			var clientCredentials = ChannelFactory.Credentials;

			if (clientCredentials != null)
				clientCredentials.Windows.ClientCredential = WcfCommonSettings.NetworkCredential(userName, password, domain);
		}

		protected virtual void OnExceptionOccurred(Exception ex)
		{
			if (disposed)
				return;

			ExceptionOccurred(this, ex);
		}

		private void OnChannelFaulted(object sender, EventArgs e)
		{
			// Stays quiet after disposal and while channel creation is already failing.
			if (disposed || !createChannelSucceed)
				return;

			Logger.LogMessage("Wcf Channel Faulted", LogMessageType.Error);
		}

		private void OnChannelFactoryFaulted(object sender, EventArgs e)
		{
			if (disposed)
				return;

			Logger.LogMessage("Wcf ChannelFactory Faulted", LogMessageType.Error);
		}

		/// <summary>
		/// Judges health from the CommunicationFaulted flag and the factory's state, not the
		/// channel's. It reports false when there is no factory or when reading state throws.
		/// </summary>
		private bool IsChannelFaulted()
		{
			var localChannelFactory = ChannelFactory;

			if (localChannelFactory == null)
				return false;

			try
			{
				if (localChannelFactory.State != CommunicationState.Opened)
				{
					Logger.LogMessage($"STATE COMPARISON -> Channel = {channel.State}: Factory = {localChannelFactory.State}",
						LogMessageType.Debug);
				}

				// Closed, Closing and Faulted all count as needing a new channel.
				return CommunicationFaulted ||
					localChannelFactory.State == CommunicationState.Closed ||
					localChannelFactory.State == CommunicationState.Closing ||
					localChannelFactory.State == CommunicationState.Faulted;
			}
			catch
			{
				return false;
			}
		}

		public abstract void StartUp(WcfClientSettings settings, string path);
		protected abstract void OnNewChannelCreated(object sender, EventArgs e);
		protected abstract void CreateChannelFactory();
	}

	public abstract class WcfDuplexClientProxy<TContract> : WcfClientProxyBase<TContract>
		where TContract : class, SolbeVex.Common.Wcf.Proxies.IWcfService
	{
		private WcfClientSettings clientSettings;
		private Func<ChannelFactory<TContract>> createDuplexChannelFactory;

		/// <summary>
		/// Stores the settings and a factory builder, then creates the first channel and starts the
		/// heartbeat. The builder lets every rebuild make a fresh factory for the same address.
		/// </summary>
		protected void StartService<TCallbackContract>(WcfClientSettings clientSettings, string path, TCallbackContract callback)
		{
			this.clientSettings           = clientSettings;
			createDuplexChannelFactory    = () =>
			{
				// The address is ClientBaseUrl for the host and instance, with path appended. The
				// callback object is bound to every factory.
				return  new SolbeVex.Common.Wcf.DuplexChannelFactory<TContract, TCallbackContract>(
					callback,
					WcfCommonSettings.NetTcpBinding(),
					WcfCommonSettings.ClientBaseUrl(clientSettings.Host, clientSettings.InstanceId) + path
				);
			};

			CreateChannel();
			StartHeartbeat();
		}

		protected override void CreateChannelFactory()
		{
			ChannelFactory = createDuplexChannelFactory();
			// Credentials are applied to each new factory, because SetNetworkCredentials reads the
			// ChannelFactory just assigned.
			SetNetworkCredentials(clientSettings.UserName, clientSettings.Password, clientSettings.Domain);
		}
	}
}
