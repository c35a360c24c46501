/*
 * Builds shared WCF transport pieces: a configured NetTcpBinding, net.tcp base addresses, and a
 * NetworkCredential. Client and server addresses differ only in host, so both sides meet at the
 * same address for one instance.
 */
namespace SmConnect.AlredorCommon
{
    using System;
    using System.Net;
    using System.ServiceModel;

    public class WcfCommonSettings
    {
        private static readonly TimeSpan timeout = TimeSpan.FromSeconds(30);

        private const int PORT_NUMBER = 31312;
        private const int MAX_CONNECTIONS = 10000;
        private const int MAX_MESSAGE_SIZE = 500000000; // 500MB

        private const string TCP_URL = "net.tcp://{0}:{1}/{2}/";

        public static NetTcpBinding NetTcpBinding()
        {
            // Open, close and send give up after 30 seconds, while ReceiveTimeout is unlimited so
            // the binding never drops idle sessions; messages may reach 500,000,000 bytes.
            NetTcpBinding binding = new NetTcpBinding
            {
                PortSharingEnabled = true,
                OpenTimeout = timeout,
                CloseTimeout = timeout,
                SendTimeout = timeout,
                ReceiveTimeout = TimeSpan.MaxValue,
                MaxConnections = MAX_CONNECTIONS,
                MaxReceivedMessageSize = MAX_MESSAGE_SIZE,
                ReaderQuotas =
                {
                    MaxArrayLength = int.MaxValue,
                    MaxBytesPerRead = int.MaxValue
                }
            };

            return binding;
        }

        public static string ClientBaseUrl(string host, Guid instanceId)
        {
            return string.Format(TCP_URL, host, PORT_NUMBER, instanceId);
        }

        public static string ServerBaseUrl(Guid instanceId)
        {
            return string.Format(TCP_URL, "localhost", PORT_NUMBER, instanceId);
        }

        public static NetworkCredential NetworkCredential(string userName, string password, string domain)
        {
            // The password arrives as Base64 DPAPI cipher text and is turned back into plain text
            // for the credential; null or empty yields an empty password.
            string unencryptedPassword = password.DecryptSecure().Unwrap();

            return new NetworkCredential(userName, unencryptedPassword, domain);
        }
    }
}
