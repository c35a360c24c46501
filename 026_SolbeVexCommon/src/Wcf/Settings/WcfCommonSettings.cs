namespace SolbeVex.Common.Wcf.Settings
{
	using System;
	using System.Net;
	using System.ServiceModel;

	using Security;

	/// <summary>
	/// Commonly used settings for WCF
	/// </summary>
	public class WcfCommonSettings
	{
		/// <summary>
		/// The maximum connections.
		/// </summary>
		private const int MAX_CONNECTIONS = 10000;
		
		/// <summary>
		/// The maximum size of the message
		/// </summary>
		private const int MAX_MESSAGE_SIZE = 500000000;

		/// <summary>
		/// Port number on which SOAP messages will be sent
		/// </summary>
		private const int PORT_NUMBER = 31312;

		/// <summary>
		/// The tcp URL for communicating through TCP
		/// </summary>
		private const string TCP_URL = "net.tcp://{0}:{1}/{2}/";

		/// <summary>
		/// The timeout for the bindings (30 seconds in this case)
		/// </summary>
		private static readonly TimeSpan timeout = TimeSpan.FromSeconds(30);

		/// <summary>
		/// The instance of the binding being returned
		/// </summary>
		/// <returns>The <see cref="NetTcpBinding" />.</returns>
		public static NetTcpBinding NetTcpBinding()
		{
			// A new binding is built on every call, so callers may change the returned instance
			// freely. Port sharing lets several node processes listen on the one port, told apart
			// only by the instance path. The infinite receive timeout keeps idle sessions from
			// being closed for inactivity. MaxReceivedMessageSize is in bytes, about 477 MB.
			var netTcpBinding = new NetTcpBinding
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

			return netTcpBinding;
		}

		/// <summary>
		/// Small parametized function that generates the base URL for a WCF client.
		/// </summary>
		/// <param name="host">
		/// The host.
		/// </param>
		/// <param name="instanceId">
		/// The instance id.
		/// </param>
		/// <returns>
		/// The <see cref="string"/> URl. 
		/// </returns>
		public static string ClientBaseUrl(string host, Guid instanceId)
		{
			return string.Format(TCP_URL, host, PORT_NUMBER, instanceId);
		}

		/// <summary>
		/// Small parametized function that generates the base URL for a WCF server.
		/// It's always set to Localhost as the server's base URL will always be localhost.
		/// </summary>
		/// <param name="instanceId">
		/// The instance id.
		/// </param>
		/// <returns>
		/// The <see cref="string"/> URL.
		/// </returns>
		public static string ServerBaseUrl(Guid instanceId)
		{
            // Same layout as the client URL but with the host fixed, so a server and its clients
            // agree on the address when given the same instance id.
            return string.Format(TCP_URL, "localhost", PORT_NUMBER, instanceId);
		}

        /// <summary>
        /// Creates the network credentical.
        /// </summary>
        /// <returns>The <see cref="NetworkCredential"/>.</returns>
        /// <remarks>
        /// Password is expected to be encrypted and will be decrypted
        /// </remarks>
        public static NetworkCredential NetworkCredential(string userName, string password, string domain)
        {
            // The password argument must already be encrypted; after this the decrypted text is
            // held as a plain string inside the returned credential.
            string unencryptedPassword = SecurityExtensions.Unwrap(SecurityExtensions.DecryptSecure(password));
            return new NetworkCredential(userName, unencryptedPassword, domain);
        }
	}
}
