using System;
using System.AddIn.Pipeline;
using SolbeVex.Component.Server.AddIn.AddInViews.V2000.Data;
using System.Collections.Generic;

namespace SolbeVex.Component.Server.AddIn.AddInViews.V2000
{
    /// <summary>
    /// Represents the ServerSide class that provides generic access to the server, which allows retrieving the host ID, 
    /// settings, stations and service endpoints, as well as retrieving the server's persistent storage directory. 
    /// </summary>
    public abstract class ServerHostView
    {
        /// <summary>
        /// Gets the identifier for this server.
        /// The return type is a GUID.
        /// </summary>
        public abstract Guid HostId
        {
            // Implementations return the server's identifier. It lets add-ins tell hosts apart,
            // for example when one add-in runs on several servers.
            get;
        }

        /// <summary>
        /// Gets the value of a host setting that is specific to an AddIn.
        /// </summary>
        /// <param name="addInName">The name of the AddIn to which the setting belongs.</param>
        /// <param name="settingName">The name of the setting.</param>
        public abstract string GetSetting(string addInName, string settingName);

        /// <summary>
        /// Gets the directory on the server's file system where data persistence is stored.
        /// The return type is a string.
        /// </summary>
        public abstract string StorageDirectory
        {
            // Implementations give a directory path on the server's file system. Add-ins persist
            // their data under this path.
            get;
        }

        /// <summary>
        /// Instructs the server component to save a string that should be associated with the AddIn instance by name. Subsequent 
        /// requests to retrieve the setting will be supplied with the saved value if it is still available.
        /// </summary>
        /// <param name="settingName">The name of the setting to assign.</param>
        /// <param name="value">The value of the setting.</param>
        public abstract void SaveSetting(string settingName, string value);

        /// <summary>
        /// Retrieves an IEnumerable&lt;StationInfo&gt; sequence used to enumerate the stations in the system.
        /// </summary>
        public abstract IEnumerable<StationInfo> GetStations();

        /// <summary>
        /// Fires when the server detects a change in the state of a managed station object.
        /// </summary>
        public abstract event EventHandler<EventArgs> StationsChanged;

        /// <summary>
        /// Gets the service endpoint for a service associated with the server.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        public abstract string GetServiceEndpoint(string serviceName);
    }
}
