using System.ServiceModel;
using SolbeVex.Common.Wcf.Settings;

namespace SolbeVex.Common.Wcf.Proxies
{
    /// <summary>
    /// Generic proxy for a network service used to communicate with remote wcf servers
    /// </summary>
    /// <typeparam name="TContract"></typeparam>
    public abstract class WcfClientProxy<TContract> : WcfClientProxyBase<TContract>
        where TContract : class, IWcfService
    {
        private WcfClientSettings clientSettings;
        private string path;

        /// <summary>
        /// Starts the network client service
        /// </summary>
        /// <param name="clientSettings">Network client settings</param>
        /// <param name="path">Path.</param>
        protected void StartService(WcfClientSettings clientSettings, string path)
        {
            // Stored before CreateChannel, which calls CreateChannelFactory and reads both fields.
            this.clientSettings = clientSettings;
            this.path = path;
            CreateChannel();
            StartHeartbeat();
        }

        protected override void CreateChannelFactory()
        {
            // Path is appended to the base URL as is; no separator is added here.
            ChannelFactory = new ChannelFactory<TContract>(WcfCommonSettings.NetTcpBinding(),
                                                           WcfCommonSettings.ClientBaseUrl(
                                                               clientSettings.Host,
                                                               clientSettings.InstanceId) + path);
            // Reapplied on each new factory, since credentials live on the factory.
            SetNetworkCredentials(clientSettings.UserName, clientSettings.Password, clientSettings.Domain);
        }
    }
}
