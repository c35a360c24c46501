using System;
using System.AddIn.Pipeline;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Lifetime;
using SolbeVex.Component.Server.AddIn.Contracts;
using SolbeVex.Component.Server.AddIn.HostViews;

namespace SolbeVex.Component.Server.AddIn.HostSideAdapters
{
    /// <summary>
    /// Add-in-facing adapter that forwards the add-in's calls to the host and copies the host's data
    /// into the contract's types.
    /// </summary>
    public class HostBaseToContract : ContractBase, IServerHostContract
    {
        private readonly ServerHostBase hostBase;

        public HostBaseToContract(ServerHostBase hostBase)
        {
            this.hostBase = hostBase;
            // Re-raised with this adapter as sender: the host's own sender cannot cross the boundary.
            hostBase.StationsChanged += (s, e) => StationsChanged(this, e);
        }

        public event EventHandler<EventArgs> StationsChanged = delegate { };

        /// <summary>
        /// An initial lease time of zero makes the remoting lease never expire, so this object
        /// stays reachable for the add-in for as long as it runs.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            var lease = (ILease)base.InitializeLifetimeService();

            if (lease != null)
            {
                lease.InitialLeaseTime = TimeSpan.Zero;
            }

            return lease;
        }

        public Guid HostId
        {
            get { return hostBase.HostId; }
        }

        public string StorageDirectory
        {
            get { return hostBase.StorageDirectory; }
        }

        public string GetServiceEndpoint(string serviceName)
        {
            return hostBase.GetServiceEndpoint(serviceName);
        }

        public string GetSetting(string addInName, string settingName)
        {
            return hostBase.GetSetting(addInName, settingName);
        }

        public void SaveSetting(string settingName, string value)
        {
            hostBase.SaveSetting(settingName, value);
        }

        public IEnumerable<Contracts.Data.StationInfo> GetStations()
        {
            // An array, since the sequence is copied across the boundary.
            return hostBase.GetStations().Select(s => new Contracts.Data.StationInfo(s.Name, s.Password)).ToArray();
        }
    }
}
