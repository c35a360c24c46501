/*
 * Defines the contract an add-in exposes to the System.AddIn pipeline. Initialize hands it the
 * host's own contract, an instance id and a package source, and Start and Stop control it. The
 * add-in reports logs, heartbeats, client add-in changes and mount state back through events.
 */
using SolbeVex.Component.Server.AddIn.Contracts.Data;
using System;
using System.AddIn.Contract;
using System.AddIn.Pipeline;

namespace SolbeVex.Component.Server.AddIn.Contracts
{
    [AddInContract]
    public interface IServerAddInContract : IContract
    {
        event EventHandler<LogMessageEventArgs> MessageLogged;

        event EventHandler<AddInStatusEventArgs> Heartbeat;

        event EventHandler<ClientAddInInfoEventArgs> ClientAddInAdded;

        event EventHandler<ClientAddInInfoEventArgs> ClientAddInRemoved;

        event EventHandler<MountsStateEventArgs> MountsStateHasChanged;

        void Initialize(IServerHostContract server, Guid id, Uri packageSource);

        Guid InstanceId
        {
            get;
        }

        bool IsSupplierOfMountsState 
        { 
            get; 
        }

        void Start();

        void Stop();

        string[] GetLogFiles(DateTime start, DateTime end);
    }
}
