/*
 * Builds a notification request and sends it over a proxy that is created for this one call and
 * disposed afterwards. Each request is stamped with the current Unix time in milliseconds, the
 * HostId as node id and the fixed node type "stationmanager". Optional key/value pairs become
 * entry objects in the request's properties array. HostId and NotificationService must be set
 * before SendNotification is called; an unset HostId is sent as an all-zero GUID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StationManagerCommonLibs.NotificationServices;
using SolbeVex.Common;
using SolbeVex.Common.IOC;

namespace StationManagerCommonLibs.Services
{
    public class NotificationDispatcher : INotificationDispatcher
    {
        public Guid HostId { get; set; }
        public IProxyFactory<NotificationService> NotificationService { get; set; }

        public void SendNotification(string eventType, string eventLevel, string message, string station = "", string mount = "", byte[] attachment = null, params KeyValuePair<string, string>[] properties)
        {
            notificationServiceRequest request = new notificationServiceRequest
            {
                notification = new notificationInfo
                {
                    eventOccuredTime = UnixDateTime.Now.TotalMilliseconds,
                    nodeId = HostId.ToString(),
                    nodeType = "stationmanager",
                    eventType = eventType,
                    eventLevel = eventLevel,
                    station = station,
                    mount = mount,
                    message = message,
                    attachment = attachment,
                    properties = GetProperties(properties)
                }
            };

            // The proxy is created per call and disposed as soon as sendNotification returns or
            // throws, so no connection is kept between notifications.
            var service = NotificationService.CreateProxy();
            using (new DisposableWrapper(service))
            {
                service.sendNotification(request);
            }
        }

        private notificationInfoEntry[] GetProperties(IEnumerable<KeyValuePair<string, string>> properties)
        {
            // With no params given this yields an empty array rather than null. For example,
            // ("mode","live") becomes one entry with key "mode" and value "live".
            return properties.Select(property => new notificationInfoEntry() { key = property.Key, value = property.Value }).ToArray();
        }
    }
}
