using System;
using System.AddIn.Pipeline;
using SolbeVex.Common.Logging;
using SolbeVex.Component.Server.AddIn.Contracts;
using SolbeVex.Component.Server.AddIn.HostViews;
using SolbeVex.Component.Server.AddIn.HostViews.Data;

namespace SolbeVex.Component.Server.AddIn.HostSideAdapters
{
    /// <summary>
    /// Host adapter that presents a server add-in contract as a ServerAddInView. The contract's
    /// events come across through SerializingEventHandler objects that stay on this side, and their
    /// data is copied into the host's types.
    /// </summary>
    [HostAdapter]
    public class ContractToAddInView : ServerAddInView
    {
        private readonly IServerAddInContract contract;
        private readonly ContractHandle contractHandle;

        public ContractToAddInView(IServerAddInContract contract)
        {
            this.contract = contract;
            // The handle acquires a lifetime token on the contract and gives it back when disposed
            // or finalized, so keeping it in this field ties the add-in's lifetime to this view.
            contractHandle = new ContractHandle(contract);

            // Log levels are mapped through int, by numeric value, so this LogMessageType and the
            // one in Contracts.Data must keep equal values.
            contract.MessageLogged += new SerializingEventHandler<Contracts.Data.LogMessageEventArgs>(
                (s, e) => MessageLogged(this, new LogMessageEventArgs(e.Message, (LogMessageType)(int)e.Type, e.Exception, e.TimeStamp, e.Context))).OnEvent;
            // Status is also mapped by number: 0 gives Healthy, 1 Problem and 2 Error.
            contract.Heartbeat += new SerializingEventHandler<Contracts.Data.AddInStatusEventArgs>(
                (s, e) => Heartbeat(this, new AddInStatusEventArgs((AddInStatus)(int)e.Status))).OnEvent;
            contract.ClientAddInAdded += new SerializingEventHandler<Contracts.Data.ClientAddInInfoEventArgs>(
                (s, e) => ClientAddInAdded(this, ConvertClientAddInInfoEventArgs(e))).OnEvent;
            contract.ClientAddInRemoved += new SerializingEventHandler<Contracts.Data.ClientAddInInfoEventArgs>(
                (s, e) => ClientAddInRemoved(this, ConvertClientAddInInfoEventArgs(e))).OnEvent;
            contract.MountsStateHasChanged += new SerializingEventHandler<Contracts.Data.MountsStateEventArgs>(
                (s, e) => MountsStateHasChanged(this, new MountsStateEventArgs(e.NumberOfStreamingMounts, e.TotalNumberOfMounts))).OnEvent;
        }

        /// <summary>
        /// Starting with an empty delegate lets the forwarding lambdas raise this without a null
        /// check when the host has not subscribed.
        /// </summary>
        public override event EventHandler<LogMessageEventArgs> MessageLogged = delegate { };

        public override event EventHandler<AddInStatusEventArgs> Heartbeat = delegate { };

        public override event EventHandler<ClientAddInInfoEventArgs> ClientAddInAdded = delegate { };

        public override event EventHandler<ClientAddInInfoEventArgs> ClientAddInRemoved = delegate { };

        public override event EventHandler<MountsStateEventArgs> MountsStateHasChanged = delegate { };

        public override Guid InstanceId
        {
            get { return contract.InstanceId; }
        }

        public override bool IsSupplierOfMountsState
        {
            get { return contract.IsSupplierOfMountsState; }
        }

        public override void Initialize(ServerHostBase serverHost, Guid id, Uri packageSource)
        {
            // The host is wrapped in a HostBaseToContract, so only the contract crosses to the
            // add-in side.
            contract.Initialize(new HostBaseToContract(serverHost), id, packageSource);
        }

        public override void Start()
        {
            contract.Start();
        }

        public override void Stop()
        {
            contract.Stop();
        }

        public override string[] GetLogFiles(DateTime start, DateTime end)
        {
            return contract.GetLogFiles(start, end);
        }

        private static ClientAddInInfoEventArgs ConvertClientAddInInfoEventArgs(Contracts.Data.ClientAddInInfoEventArgs e)
        {
            var info = e.ClientAddIn;
            // A null ClientAddIn stays null instead of causing an exception.
            return new ClientAddInInfoEventArgs(info == null ? null : new ClientAddInInfo(info.Id, info.Name, info.Version, info.PackageUri, info.UserGroups));
        }
    }
}
