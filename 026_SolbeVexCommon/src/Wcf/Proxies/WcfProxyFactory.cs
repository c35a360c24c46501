using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using SolbeVex.Common.IOC;

namespace SolbeVex.Common.Wcf.Proxies
{
    /// <summary>
    /// Above all else, this can be used with a unity container to 
    /// resolve a Wcf Proxy
    /// 
    /// 
    /// 
    /// CONTAINER EXAMPLE
    /// unityContainer.RegisterType<T_Proxy>(new ContainerControlledFactory<T_Proxy>(() =>
    ///         new WcfProxyFactory<T_Proxy>
    ///             {
    ///                 Binding = () => yourBinding,
    ///                 Endpoint = () => new Uri("yourService")
    ///             })
    ///         .CreateProxy());
    /// 
    /// USAGE EXAMPLE
    ///  var proxy = this.UnityContainer.Resolve<T_Proxy>() // can also be with UnityAnnotationContainerDecorator
    /// 
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class WcfProxyFactory<T>: IProxyFactory<T>
    {
        public Func<Binding> Binding { get; set; }
        public Func<Uri> Endpoint { get; set; }

        /// <summary>
        /// Binding and Endpoint are invoked on every call, so each proxy gets fresh values. Both
        /// must be set, or the call throws NullReferenceException.
        /// </summary>
        public T CreateProxy()
        {
            var cf = new ChannelFactory<T>(
                Binding(),
                new EndpointAddress(
                    Endpoint()));
            return cf.CreateChannel();
        }
    }
}
