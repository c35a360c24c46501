using System;
using System.AddIn.Pipeline;
using SolbeVex.Component.Server.AddIn.AddInViews.V2000.Data;

namespace SolbeVex.Component.Server.AddIn.AddInViews.V2000
{
    /// <summary>
    /// Represents the AddInSide abstract base class which expresses the version 2 AddIn contract for the server.
    /// </summary>
    [AddInBase()]
    public abstract class ServerAddInBase
    {
        #region Region Members
        
        /// <summary>
        /// Triggered when the server needs to record a diagnostic message, e.g., 
        /// for local or remote log file, event log, etc.
        /// </summary>
        public event EventHandler<LogMessageEventArgs> MessageLogged = delegate { };

        /// <summary>
        /// Triggered when the AddIn detects a change in ability to perform as desired.
        /// </summary>
        public event EventHandler<AddInStatusEventArgs> Heartbeat = delegate { };

        /// <summary>
        /// Triggred when the server recognizes another AddIn has been added to the system.
        /// </summary>
        public event EventHandler<ClientAddInInfoEventArgs> ClientAddInAdded = delegate { };

        /// <summary>
        /// Triggered when the server recognizes that an AddIn has been removed or blocked from the system.
        /// </summary>
        public event EventHandler<ClientAddInInfoEventArgs> ClientAddInRemoved = delegate { };

        /// <summary>
        /// Triggered when the server state regarding mounts has changed.
        /// </summary>
        public event EventHandler<MountsStateEventArgs> MountsStateHasChanged = delegate { };

        #endregion Region Members  

        /// <summary>
        /// Provides the AddInSide abstract member that defines the extension point that can be implemented to perform AddIn initialization.
        /// </summary>
        /// <param name="serverView">Provides access to the server contract.</param>
        /// <param name="id">The unique identifier of the AddIn.</param>
        /// <param name="packageSource">A URI where the AddIn package (e.g., ClickOnce) may be downloaded.</param>
        public abstract void Initialize(ServerHostView serverView, Guid id, Uri packageSource);

        /// <summary>
        /// Gets the unique identifier of this AddIn instance.
        /// </summary>
        public abstract Guid InstanceId
        {
            // Each implementation must supply a protected setter as well as the getter, so derived
            // add-ins can assign the identifier, typically during Initialize.
            get;
            protected set;
        }

        /// <summary>
        /// Gets a value indicating whether the AddIn supplies the state of the mounts.
        /// </summary>
        public abstract bool IsSupplierOfMountsState
        {
            // Derived add-ins set this themselves. It signals whether they are expected to raise
            // MountsStateHasChanged.
            get;
            protected set;
        }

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
        /// <param name="start">The start of the period.</param>
        /// <param name="end">The end of the period.</param>
        public abstract string[] GetLogFiles(DateTime start, DateTime end);

        #region Region Methods

        /// <summary>
        /// Raises the MessageLogged event.
        /// </summary>
        /// <param name="args">Arguments relating to the message event.</param>
        protected void RaiseMessageLogged(LogMessageEventArgs args)
        {
            // Every event starts with an empty delegate, so raising it never hits a null
            // reference, even when nothing is subscribed. Handlers run synchronously on the
            // caller's thread. An exception thrown by a handler propagates into the add-in that
            // raised the event.
            MessageLogged(this, args);
        }

        /// <summary>
        /// Raises the Heartbeat event.
        /// </summary>
        /// <param name="args">Arguments relating to the heartbeat event.</param>
        protected void RaiseHeartbeat(AddInStatusEventArgs args)
        {
            // This is raised whenever the add-in reports its status, as defined by the AddInStatus
            // values. The argument is passed on without a null check.
            Heartbeat(this, args);
        }

        /// <summary>
        /// Raises the ClientAddInAdded event.
        /// </summary>
        /// <param name="args">Arguments relating to the ClientAddInAdded event.</param>
        protected void RaiseClientAddInAdded(ClientAddInInfoEventArgs args)
        {
            // The event stays non-null here because of its empty initial handler, but subscribers
            // still receive whatever args the caller passes, including null.
            ClientAddInAdded(this, args);
        }

        /// <summary>
        /// Raises the ClientAddInRemoved event.
        /// </summary>
        /// <param name="args">Arguments relating to the ClientAddInRemoved event.</param>
        protected void RaiseClientAddInRemoved(ClientAddInInfoEventArgs args)
        {
            // Removal and blocking are both reported through this one event. The args alone do not
            // tell subscribers which of the two happened.
            ClientAddInRemoved(this, args);
        }

        /// <summary>
        /// Raises the MountsStateHasChanged event.
        /// </summary>
        /// <param name="args">Arguments relating to the MountsStateHasChanged event.</param>
        protected void RaiseMountsStateHasChanged(MountsStateEventArgs args)
        {
            // Only add-ins that report IsSupplierOfMountsState as true are expected to call this.
            // The base class itself does not enforce that.
            MountsStateHasChanged(this, args);
        }
        #endregion Region Methods
    }
}
