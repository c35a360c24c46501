/*
 * Declares what a server host offers its add-ins: a stations list with a change event, service
 * endpoints by name, and settings looked up per add-in.
 */
using System;
using System.Collections.Generic;

using SolbeVex.Component.Server.AddIn.HostViews;
using SolbeVex.Component.Server.AddIn.HostViews.Data;
using SolbeVex.Common.Threading;
using SolbeVex.Server.HostBase.Settings;

namespace SolbeVex.Server.HostBase
{
    public interface IServerHost
    {
        event EventHandler StationsChanged;
		IEnumerable<StationInfo> GetStations();
		string GetServiceEndpoint(string serviceName);
		string GetSetting(string addInName, string settingName);
    }
}
