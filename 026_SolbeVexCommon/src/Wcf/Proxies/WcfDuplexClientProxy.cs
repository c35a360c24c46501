using System;
using System.ServiceModel;
using SolbeVex.Common.Wcf.Settings;

namespace SolbeVex.Common.Wcf.Proxies
{
    /// <summary>
    /// Generic proxy for a duplex network service used to communicate with remote duplex wcf servers
    /// </summary>
    /// <typeparam name="TContract"></typeparam>
    public abstract class WcfDuplexClientProxy<TContract> : WcfClientProxyBase<TContract>
        where TContract : class, IWcfService
    {
        private WcfClientSettings clientSettings;
        private Func<ChannelFactory<TContract>> createDuplexChannelFactory;


        /// <summary>
        /// Starts the network client service
        /// </summary>
        /// <param name="clientSettings">Network client settings</param>
        /// <param name="path">Path.</param>
        /// <param name="callback">Callback instance for handling duplex communication between client and server</param>
        protected void StartService<TCallbackContract>(WcfClientSettings clientSettings, string path, TCallbackContract callback)

        {
            // These must be stored before CreateChannel below, because it calls
            // CreateChannelFactory. The Func captures the callback, settings and path, so every
            // faulted channel is replaced by an identically configured factory.
            this.clientSettings = clientSettings;
            // Wrap DuplexChannelFactory creation in Func so we can easily 
            // recreate another similar instance
            createDuplexChannelFactory =
                () =>
                new DuplexChannelFactory<TContract, TCallbackContract>(callback,
                                                                       WcfCommonSettings.NetTcpBinding(),
                                                                       WcfCommonSettings.ClientBaseUrl(
                                                                           clientSettings.Host,
                                                                           clientSettings.InstanceId) + path);
            CreateChannel();
            StartHeartbeat();
        }

        protected override void CreateChannelFactory()
        {
            // Runs on every channel creation. Credentials are set again because they belong to the
            // new factory.
            ChannelFactory = createDuplexChannelFactory();
            SetNetworkCredentials(clientSettings.UserName, clientSettings.Password, clientSettings.Domain);

        }
    }
}
