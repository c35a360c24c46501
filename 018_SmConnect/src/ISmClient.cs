/*
 * Declares a client for one Station Manager: Connect opens the link with the given host and
 * credentials, and events report connection state changes, stream status, each Station Manager,
 * Media Proxy or Media Encoder service found, and the Guid of a removed service.
 */
namespace SmConnect
{
    using System;
    using SmConnect.ServiceWrappers;
    using StationManagerCommonLibs.WcfServices.Events;

    /// <summary>
    /// A connection to a Station Manager and the components it reports.
    /// </summary>
    public interface ISmClient : IDisposable
    {
        void Connect(string host, string user, string password, string domain = null);

        event Action<ConnectionState> ConnectionStateChanged;

        event Action<StreamStatusEventArgs> StreamStatusChanged;

        event Action<SmServiceWrapper> SmServiceAdded;

        event Action<MpServiceWrapper> MpServiceAdded;

        event Action<IMeServiceWrapper> MeServiceAdded;

        event Action<Guid> ServiceRemoved;
    }
}
