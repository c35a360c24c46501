using SolbeVex.Common.Logging;
using SolbeVex.Common.Network;
using System.ServiceModel;
using SolbeVex.Common.Wcf.Proxies;

namespace SolbeVex.Common.Wcf.Services.Logging
{
    /// <summary>
    /// The logging service: a client opens it to receive the service's log events through
    /// ILoggerServiceCallback until it closes.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(ILoggerServiceCallback), SessionMode = SessionMode.Required)]
    public interface ILoggerService : IWcfService
    {
    }

    /// <summary>
    /// Callback contract the logging service uses to push events to its clients.
    /// </summary>
    public interface ILoggerServiceCallback
    {
        /// <summary>
        /// One-way, so the service sends the event and does not wait for the client to handle it.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void SendLogEvent(LogEvent e);
    }
}

namespace SolbeVex.Common.Wcf.Services.ServiceFinder
{
    /// <summary>
    /// The service finder: a client opens it to hear, through IWcfServiceFinderCallback, of the
    /// services already there and of those added or removed later.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IWcfServiceFinderCallback), SessionMode = SessionMode.Required)]
    public interface IWcfServiceFinder : IWcfService
    {
    }

    /// <summary>
    /// Notifies clients when a service of a given type appears at, or leaves, a path. One-way, so
    /// the finder never waits on a client's reply (under Mono such a reply, outside a service call,
    /// is taken for a new request and the call fails).
    /// </summary>
    public interface IWcfServiceFinderCallback
    {
        [OperationContract(IsOneWay = true)]
        void AddService(string type, string path);

        [OperationContract(IsOneWay = true)]
        void RemoveService(string type, string path);
    }
}
