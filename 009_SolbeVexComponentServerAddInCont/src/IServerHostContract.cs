/*
 * Defines what the host offers an add-in through Initialize: its id, a storage directory, service
 * endpoints, reading and saving settings, and the station list with a change event.
 */
using SolbeVex.Component.Server.AddIn.Contracts.Data;
using System;
using System.AddIn.Contract;
using System.Collections.Generic;

namespace SolbeVex.Component.Server.AddIn.Contracts
{
    public interface IServerHostContract : IContract
    {
        Guid HostId 
        { 
            get; 
        }

        string StorageDirectory
        {
            get;
        }

        string GetServiceEndpoint(string serviceName);

        string GetSetting(string addInName, string settingName);

        void SaveSetting(string settingName, string value);

        IEnumerable<StationInfo> GetStations();

        event EventHandler<EventArgs> StationsChanged;
    }
}
