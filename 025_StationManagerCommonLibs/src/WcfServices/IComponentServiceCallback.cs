/*
 * Calls the component service makes back to its duplex client.
 */
using System;
using System.ServiceModel;

namespace StationManagerCommonLibs.WcfServices
{
    public interface IComponentServiceCallback
    {
        /// <summary>
        /// Each call is one-way, so the service does not wait for the client to handle it.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnComponentAdded(Guid instanceId, string name, Version version, Uri path);

        [OperationContract(IsOneWay = true)]
        void OnComponentRemoved(Guid instanceId);

        /// <summary>
        /// Carries two counts: all mounts, and how many of them are streaming.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnStreamStatusChanged(int totalMounts, int streamingMounts);
    }
}
