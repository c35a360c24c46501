using System;
using System.AddIn.Pipeline;
using System.Collections.Generic;
using System.Linq;
using SolbeVex.Component.Server.AddIn.AddInViews.V2000;
using SolbeVex.Component.Server.AddIn.AddInViews.V2000.Data;
using SolbeVex.Component.Server.AddIn.Contracts;

namespace SolbeVex.Component.Server.AddIn.AddInSideAdapters
{
    /// <summary>
    /// Host view given to server add-ins. It forwards each call to the host contract; the host's
    /// StationsChanged comes across through a SerializingEventHandler that stays on this side.
    /// </summary>
    internal class ContractToHostView : ServerHostView
    {
        private readonly IServerHostContract contract;

        /// <summary>
        /// This handle keeps the host contract alive while the add-in holds this view.
        /// </summary>
        private readonly ContractHandle contractHandle;

        private EventHandler<EventArgs> stationsChanged = delegate { };

        public ContractToHostView(IServerHostContract contract)
        {
            this.contract = contract;
            contractHandle = new ContractHandle(contract);

            contract.StationsChanged += new SerializingEventHandler<EventArgs>((s, e) => stationsChanged(this, e)).OnEvent;
        }

        public override event EventHandler<EventArgs> StationsChanged
        {
            add { stationsChanged += value; }
            remove { stationsChanged -= value; }
        }

        public override Guid HostId
        {
            get { return contract.HostId; }
        }

        public override string StorageDirectory
        {
            get { return contract.StorageDirectory; }
        }

        public override string GetSetting(string addInName, string settingName)
        {
            return contract.GetSetting(addInName, settingName);
        }

        public override void SaveSetting(string settingName, string value)
        {
            contract.SaveSetting(settingName, value);
        }

        public override IEnumerable<StationInfo> GetStations()
        {
            return contract.GetStations().Select(s => new StationInfo(s.Name, s.Password)).ToList();
        }

        public override string GetServiceEndpoint(string serviceName)
        {
            return contract.GetServiceEndpoint(serviceName);
        }
    }
}
