/*
 * Gives a duplex WS dual HTTP proxy a localhost callback base address, on a given port or on one
 * the OS reports free, and in the second case also opens the proxy.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;

namespace SolbeVex.Common.Wcf.Helpers
{

    public static class WsDualProxyHelper
    {

        public static void SetClientBaseAddress<T>(DuplexClientBase<T> proxy, int port) where T : class
        {
            // The cast throws InvalidCastException unless the proxy's binding is a
            // WSDualHttpBinding.
            var binding = ((WSDualHttpBinding) proxy.Endpoint.Binding);
            binding.ClientBaseAddress = new Uri("http://localhost:" + port + "/");
        }

        public static void SetClientBaseAddress<T>(DuplexClientBase<T> proxy) where T : class
        {
            // Locking the type object serializes picking a port, assigning it and opening the
            // proxy across callers in this process.
            lock (typeof(WsDualProxyHelper))
            {
                int port = FindPort();
                SetClientBaseAddress(proxy, port);
                proxy.Open();
            }
        }

        internal static int FindPort()
        {
            // Find a random available port for use by the client's callback endpoint
            var ep = new IPEndPoint(IPAddress.Any, 0);
            using (var tmpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                // Binding to port 0 makes the OS assign a free port; disposing the socket releases
                // that port before the proxy claims it.
                tmpSocket.Bind(ep);
                return ((IPEndPoint)tmpSocket.LocalEndPoint).Port;
            }
        }
    }
}
