namespace SolbeVex.Component.Server.AddIn.HostViews
{
    using System;
    using System.Collections.Generic;
    using SolbeVex.Component.Server.AddIn.HostViews.Data;

    /// <summary>
    /// What the host offers to a server AddIn: its id, settings, stations, service endpoints and
    /// the AddIn's storage directory.
    /// </summary>
    public abstract class ServerHostBase
    {
        /// <summary>
        /// Occurs when the stations have changed; AddIns read GetStations again.
        /// </summary>
        public event EventHandler<EventArgs> StationsChanged = delegate { };

        /// <summary>
        /// Gets the identifier of the host.
        /// </summary>
        public abstract Guid HostId { get; }

        /// <summary>
        /// Gets the directory where the AddIn keeps its data.
        /// </summary>
        public abstract string StorageDirectory { get; }

        /// <summary>
        /// Gets the endpoint of a service of the host.
        /// </summary>
        public abstract string GetServiceEndpoint(string serviceName);

        /// <summary>
        /// Gets a setting of an AddIn.
        /// </summary>
        public abstract string GetSetting(string addInName, string settingName);

        /// <summary>
        /// Saves a setting of the AddIn.
        /// </summary>
        public abstract void SaveSetting(string settingName, string value);

        /// <summary>
        /// Gets the stations of the host.
        /// </summary>
        public abstract IEnumerable<StationInfo> GetStations();

        /// <summary>
        /// Raises the StationsChanged event.
        /// </summary>
        protected void RaiseStationsChanged()
        {
            StationsChanged(this, EventArgs.Empty);
        }
    }
}
