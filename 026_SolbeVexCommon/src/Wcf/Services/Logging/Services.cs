using SolbeVex.Common.Logging;
using SolbeVex.Common.Network;
using System.ServiceModel;

namespace SolbeVex.Common.Wcf.Services.Logging
{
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
    /// Notifies clients when a service of a given type appears at, or leaves, a path.
    /// </summary>
    public interface IWcfServiceFinderCallback
    {
        [OperationContract]
        void AddService(string type, string path);

        [OperationContract]
        void RemoveService(string type, string path);
    }
}
