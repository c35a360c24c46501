using System.ServiceModel;

namespace StationManagerCommonLibs.NotificationServices
{
    /// <summary>
    /// The provisioning server's SOAP 1.1 notification manager (basicHttpBinding): one
    /// sendNotification call per notification, serialized with the XmlSerializer types of Types.cs.
    /// </summary>
    [ServiceContract(Namespace = "http://www.solbevex.com/streaming/provisioning/services/1.0/notificationManager")]
    public interface NotificationService
    {
        [OperationContract(Action = "", ReplyAction = "*")]
        [XmlSerializerFormat]
        void sendNotification(notificationServiceRequest request);
    }

    public interface NotificationServiceChannel : NotificationService, IClientChannel
    {
    }
}
