using System.ServiceModel;
using System.ServiceModel.Channels;

namespace SolbeVex.Common.Wcf
{
    /// <summary>
    /// A duplex channel factory whose callback object is typed by the callback contract.
    /// </summary>
    public class DuplexChannelFactory<TContract, TCallback> : DuplexChannelFactory<TContract>
    {
        public DuplexChannelFactory(TCallback callback, Binding binding, string remoteAddress)
            : base(new InstanceContext(callback), binding, new EndpointAddress(remoteAddress))
        {
        }
    }
}
