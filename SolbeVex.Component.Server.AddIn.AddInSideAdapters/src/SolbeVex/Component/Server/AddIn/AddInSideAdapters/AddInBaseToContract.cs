using System;
using System.AddIn.Pipeline;
using System.Runtime.Remoting.Lifetime;
using SolbeVex.Component.Server.AddIn.AddInViews.V2000;
using SolbeVex.Component.Server.AddIn.Contracts;
using SolbeVex.Component.Server.AddIn.Contracts.Data;

namespace SolbeVex.Component.Server.AddIn.AddInSideAdapters
{
    /// <summary>
    /// Add-in side adapter that presents a ServerAddInBase as the server add-in contract. The
    /// add-in's events are copied into the contract's types and raised with this adapter as sender,
    /// since the add-in itself cannot cross the boundary.
    /// </summary>
    [AddInAdapter]
    public class AddInBaseToContract : ContractBase, IServerAddInContract
    {
        private readonly ServerAddInBase addInBase;

        public AddInBaseToContract(ServerAddInBase addInBase)
        {
            this.addInBase = addInBase;

            // These handlers stay attached for as long as addInBase lives, and through them it
            // keeps a reference to this adapter. Log levels are mapped through int, by numeric
            // value, so both enums need members with equal values.
            addInBase.MessageLogged += (s, e) => MessageLogged(this, new LogMessageEventArgs(e.Message, (LogMessageType)(int)e.Type, e.Exception, e.TimeStamp, e.Context));
            addInBase.Heartbeat += (s, e) => Heartbeat(this, new AddInStatusEventArgs((AddInStatus)(int)e.Status));
            addInBase.ClientAddInAdded += (s, e) => ClientAddInAdded(this, ConvertClientAddInInfoEventArgs(e));
            addInBase.ClientAddInRemoved += (s, e) => ClientAddInRemoved(this, ConvertClientAddInInfoEventArgs(e));
            addInBase.MountsStateHasChanged += (s, e) => MountsStateHasChanged(this, new MountsStateEventArgs(e.NumberOfStreamingMounts, e.TotalNumberOfMounts));
        }

        /// <summary>
        /// Starting with an empty delegate lets the forwarding lambdas raise this without a null
        /// check, even before the host subscribes.
        /// </summary>
        public event EventHandler<LogMessageEventArgs> MessageLogged = delegate { };

        public event EventHandler<AddInStatusEventArgs> Heartbeat = delegate { };

        public event EventHandler<ClientAddInInfoEventArgs> ClientAddInAdded = delegate { };

        public event EventHandler<ClientAddInInfoEventArgs> ClientAddInRemoved = delegate { };

        public event EventHandler<MountsStateEventArgs> MountsStateHasChanged = delegate { };

        public Guid InstanceId
        {
            get { return addInBase.InstanceId; }
        }

        public bool IsSupplierOfMountsState
        {
            get { return addInBase.IsSupplierOfMountsState; }
        }

        public override object InitializeLifetimeService()
        {
            // An initial lease time of zero means the remoting lease never expires; the host's
            // contract handles and AddInController decide the add-in's lifetime.
            var lease = (ILease)base.InitializeLifetimeService();
            // Returning a null lease would likewise give the object an unlimited lifetime.
            if (lease != null)
            {
                // InitialLeaseTime can be changed only while the lease is still in its initial
                // state, as it is inside this override.
                lease.InitialLeaseTime = TimeSpan.Zero;
            }

            return lease;
        }

        public void Initialize(IServerHostContract server, Guid id, Uri packageSource)
        {
            // Wraps the host contract in a ContractToHostView before it reaches the add-in, which
            // takes a host view, not the contract.
            addInBase.Initialize(new ContractToHostView(server), id, packageSource);
        }

        public void Start()
        {
            addInBase.Start();
        }

        public void Stop()
        {
            addInBase.Stop();
        }

        public string[] GetLogFiles(DateTime start, DateTime end)
        {
            return addInBase.GetLogFiles(start, end);
        }

        private static ClientAddInInfoEventArgs ConvertClientAddInInfoEventArgs(AddInViews.V2000.Data.ClientAddInInfoEventArgs e)
        {
            var info = e.ClientAddIn;
            // A null ClientAddIn stays null instead of causing an exception.
            return new ClientAddInInfoEventArgs(info == null ? null : new ClientAddInInfo(info.Id, info.Name, info.Version, info.PackageUri, info.UserGroups));
        }
    }
}
