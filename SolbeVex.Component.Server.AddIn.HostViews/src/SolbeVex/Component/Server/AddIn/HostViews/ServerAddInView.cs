namespace SolbeVex.Component.Server.AddIn.HostViews
{
    using System;
    using SolbeVex.Component.Server.AddIn.HostViews.Data;

    /// <summary>
    /// The host's view of a server AddIn.
    /// </summary>
    public abstract class ServerAddInView
    {
        /// <summary>
        /// Occurs when the AddIn records a diagnostic message.
        /// </summary>
        public abstract event EventHandler<LogMessageEventArgs> MessageLogged;

        /// <summary>
        /// Occurs when the AddIn reports its status.
        /// </summary>
        public abstract event EventHandler<AddInStatusEventArgs> Heartbeat;

        /// <summary>
        /// Occurs when the AddIn offers a client AddIn.
        /// </summary>
        public abstract event EventHandler<ClientAddInInfoEventArgs> ClientAddInAdded;

        /// <summary>
        /// Occurs when the AddIn withdraws a client AddIn.
        /// </summary>
        public abstract event EventHandler<ClientAddInInfoEventArgs> ClientAddInRemoved;

        /// <summary>
        /// Occurs when the state of the AddIn's mounts has changed.
        /// </summary>
        public abstract event EventHandler<MountsStateEventArgs> MountsStateHasChanged;

        /// <summary>
        /// Gets the unique identifier of the AddIn instance.
        /// </summary>
        public abstract Guid InstanceId { get; }

        /// <summary>
        /// Gets a value indicating whether the AddIn supplies the state of the mounts.
        /// </summary>
        public abstract bool IsSupplierOfMountsState { get; }

        /// <summary>
        /// Initializes the AddIn, before Start.
        /// </summary>
        /// <param name="serverHost">The host the AddIn calls back.</param>
        /// <param name="id">The identifier given to the AddIn.</param>
        /// <param name="packageSource">The URI the AddIn package came from.</param>
        public abstract void Initialize(ServerHostBase serverHost, Guid id, Uri packageSource);

        /// <summary>
        /// Starts the operations of the AddIn.
        /// </summary>
        public abstract void Start();

        /// <summary>
        /// Stops the operations of the AddIn.
        /// </summary>
        public abstract void Stop();

        /// <summary>
        /// Gets the log files of the AddIn that cover the given period.
        /// </summary>
        public abstract string[] GetLogFiles(DateTime start, DateTime end);
    }
}
