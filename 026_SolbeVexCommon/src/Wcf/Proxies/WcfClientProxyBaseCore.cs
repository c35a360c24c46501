using System;
using System.Net.NetworkInformation;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Net;
using SolbeVex.Common;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;

using SolbeVex.Common.Wcf.Settings;

namespace SolbeVex.Common.Wcf.Proxies
{
    /// <summary>
    /// Base class for proxy used to communicate with remote wcf server
    /// </summary>
    /// <typeparam name="TContract"></typeparam>
    public abstract class WcfClientProxyBaseCore<TContract> : IDisposable where TContract : class
    {
        #region Constructors

        /// <summary>
        /// Create a new WcfClientProxyBaseCore instance
        /// </summary>
        protected WcfClientProxyBaseCore()
        {
            // Subscribed here so every successful CreateChannel reaches the subclass's
            // OnNewChannelCreated.
            NewChannelCreated += OnNewChannelCreated;
            CommunicationFaulted = false;
            // A NullLogger default means Logger can be called without null checks until a real
            // logger is assigned.
            Logger = new NullLogger();
        }

        #endregion


        #region Locals

        /// <summary>
        /// Guards the Service getter so only one thread checks and rebuilds the channel at a time.
        /// </summary>
        private readonly object wcfServiceLock = new object();
        private ICommunicationObject channel;
        private ChannelFactory<TContract> channelFactory;
        /// <summary>
        /// Starts true so the first attempt logs "Creating new Channel". After a failure it stays
        /// false until a creation succeeds, so a failure streak is logged once and the recovery
        /// once.
        /// </summary>
        private bool createChannelSucceed = true;
        private bool disposed;
        private TContract wcfService;


        #endregion


        #region IDisposable Implementation

        /// <summary>
        /// Dispose proxy and aborts communication with remote server
        /// </summary>
        public virtual void Dispose()
        {
            // Dispose runs only once; later calls return without calling Shutdown again.
            if (disposed)
                return;

            disposed = true;
            Shutdown();
        }

        #endregion

        /// <summary>
        /// Unique id of the proxy instance
        /// </summary>
        public Guid InstanceId { get; protected set; }

        public ILogger Logger { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [communication faulted].
        /// </summary>
        /// <value>
        /// <c>true</c> if [communication faulted]; otherwise, <c>false</c>.
        /// </value>
        protected bool CommunicationFaulted { get; set; }

        /// <summary>
        /// The channel factory used to create new channels
        /// </summary>
        public ChannelFactory<TContract> ChannelFactory
        {
            get { return channelFactory; }
            protected set 
            {
                channelFactory = value;
                // If the channel factory is valid we need to make sure
                // we are notified of Faulted event.
                if (channelFactory == null)
                    return;

                // Each non-null factory assigned here gets the Faulted handler; assigning null
                // only clears the field.
                channelFactory.Faulted += OnChannelFactoryFaulted;
            }
        }

        /// <summary>
        /// Service contract
        /// </summary>
        protected TContract Service
        {
            get
            {
                lock (wcfServiceLock)
                {
                    bool channelFaulted = IsChannelFaulted();
                    // If we don't have a channel yet or the channel is faulted
                    // we create new channel
                    if (wcfService == null || channelFaulted)
                    {
                        // ChannelFaulted is raised before the replacement is built, so handlers
                        // run while the old channel is still in place.
                        if (channelFaulted)
                            ChannelFaulted(this, new EventArgs());
                        CreateChannel();
                    }
                    // CreateChannel swallows its exceptions, so this can be null when the first
                    // creation failed.
                    return wcfService;
                }
            }
        }





        /// <summary>
        /// Shut down wcf communication when server is disconnected
        /// </summary>
        public virtual void Shutdown()
        {
           

            // Abort rather than Close, so shutdown does not wait on a server that is already gone.
            if (ChannelFactory != null)
            {
                ChannelFactory.Abort();
                ChannelFactory = null;
            }

            ICommunicationObject commObject = wcfService as ICommunicationObject;

            // Cleared before the abort so the next Service access builds a new channel.
            wcfService = null;

            if (commObject != null)
            {
                commObject.Abort();
            }



            // Reset so a later start does not see a fault left from this session.
            CommunicationFaulted = false;
        }

        #region Events

        public event EventHandler NewChannelCreated = delegate { };
        public event EventHandler ChannelFaulted = delegate { };


        public event Common.AppFramework.ExceptionEventHandler ExceptionOccurred = delegate { };


        /// <summary>
        /// Override this method to get notifications of when 
        /// a new wcf channel has been created.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected abstract void OnNewChannelCreated(object sender, EventArgs e);

        public abstract void StartUp(WcfClientSettings settings, string path);
        #endregion

        /// <summary>
        /// Implement this method to add bindings and addresses to the 
        /// ChannelFactory. This will also get called whenever a channel
        /// gets faulted and we need to create a new one.
        /// </summary>
        protected abstract void CreateChannelFactory();

        /// <summary>
        /// Creates a new channel. Logs failed attempts only once in the error log.
        /// </summary>
        protected virtual void CreateChannel()
        {
            // Skipped during a failure streak so repeated attempts do not flood the log.
            if (createChannelSucceed)
                Logger.LogMessage("Creating new Channel.", LogMessageType.Information);
           
            try
            {
                if (channel != null)
                {
                    // Detach from the old channel so its late Faulted events no longer reach this
                    // proxy.
                    channel.Faulted -= OnChannelFaulted;
                    channel.Abort();
                }

                // Cleared before building so the new channel is not treated as faulted straight
                // away.
                CommunicationFaulted = false;
                ChannelFactory<TContract> oldChannelFactory = ChannelFactory;
                CreateChannelFactory();
                if (oldChannelFactory != null && !ReferenceEquals(oldChannelFactory, ChannelFactory))
                    oldChannelFactory.Abort();
                wcfService = ChannelFactory.CreateChannel();
                channel = (ICommunicationObject)wcfService;
                channel.Faulted += OnChannelFaulted;
                NewChannelCreated(this, EventArgs.Empty);
                // Logged only when this success ends a failure streak.
                if (!createChannelSucceed)
                    Logger.LogMessage("Created new Channel.", LogMessageType.Information);
                createChannelSucceed = true;
            }
           
            catch (Exception ex)
            {
                // Only the first failure in a row is logged. The exception is never rethrown, and
                // wcfService keeps its previous value.
                if (!createChannelSucceed) return;
                Logger.LogMessage("Failed creating new Channel.", LogMessageType.Error, ex);
                createChannelSucceed = false;
            }
        }

        /// <summary>
        /// Checks if the wcf channel is in a state that prevents sending/receiving more messages.
        /// </summary>
        /// <returns>True if the channel needs replacing.</returns>
        private bool IsChannelFaulted()
        {

            

            // Read once into a local so the checks below use one factory even if Shutdown sets the
            // property to null meanwhile.
            ChannelFactory<TContract> channelfactoryClone = ChannelFactory;

            if (channelfactoryClone == null)
                return false;

            try
            {
                if (channelfactoryClone.State != CommunicationState.Opened)
                    Logger.LogMessage("STATE COMPARISON -> Channel = " + channel.State + ": Factory = " + channelfactoryClone.State, LogMessageType.Warning);

                // Created, Opening and Opened count as usable. Closing, Closed, Faulted or a
                // raised CommunicationFaulted flag mean the channel must be replaced.
                return CommunicationFaulted || channelfactoryClone.State == CommunicationState.Closed ||
                       channelfactoryClone.State == CommunicationState.Closing ||
                       channelfactoryClone.State == CommunicationState.Faulted;
            }
            catch
            {
                // Any error while reading states counts as not faulted, so the current channel is
                // kept.
                return false;
            }
        }



        /// <summary>
        /// Is the specified exception a wcfexception
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        protected static bool IsCommunicationException(Exception ex)
        {
            return ex is CommunicationException;
        }

        /// <summary>
        /// Sets the user credentials for authenticated communication with remote wcf server
        /// </summary>
        /// <param name="userName">the username to be used for credentials</param>
        /// <param name="password">the password to be used for credentials</param>
        /// <param name="domain">The domain of the specified credentials</param>
        protected void SetNetworkCredentials(string userName, string password, string domain)
        {
            ClientCredentials clientCreds = ChannelFactory.Credentials;
            if (clientCreds == null) return;
            clientCreds.Windows.ClientCredential = WcfCommonSettings.NetworkCredential(userName, password, domain);
        }

        /// <summary>
        /// Gets notified whenever an exception occurred
        /// in the proxy
        /// </summary>
        /// <param name="ex"></param>
        protected virtual void OnExceptionOccurred(Exception ex)
        {
            // No events are raised once the proxy is disposed.
            if (disposed)
                return;


            ExceptionOccurred(this, ex);

        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
            // Silent while channel creation is failing, matching the once-only failure logging in
            // CreateChannel.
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
    }
}
