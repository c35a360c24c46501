using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace StationManagerCommonLibs.WcfServices
{
    /// <summary>
    /// The Station Manager's ComponentService (net.tcp, duplex): Open registers the caller's
    /// callback and announces the client add-ins its groups may use; Close unregisters it.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IComponentServiceCallback))]
    public interface IComponentService
    {
        [OperationContract]
        void Open();

        [OperationContract]
        void Close();

        [OperationContract]
        Version QueryContractVersion(Version clientVersion);

        [OperationContract]
        bool IsAdministrator();

        [OperationContract]
        void ForceUpdateComponent(Guid instanceId);

        [OperationContract]
        string GetComponentName(Guid instanceId);

        [OperationContract]
        Version GetComponentVersion(Guid instanceId);

        [OperationContract]
        Uri GetComponentUri(Guid instanceId);

        [OperationContract]
        List<string> GetStationNames();

        [OperationContract]
        Guid? GetHostId();

        [OperationContract]
        string GetServiceEndpoint(string serviceName);
    }
}
