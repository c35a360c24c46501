using System;

namespace SolbeVex.Common.IOC
{
    ///<summary>Factory for producing service proxies</summary>
    ///<typeparam name="T">The type of proxy to produce</typeparam>
    public interface IProxyFactory<out T>
    {
        ///<summary>Gets or sets the endpoint provider</summary>
        Func<Uri> Endpoint { get; set; }

        ///<summary>Create service proxy</summary>
        ///<returns>The service proxy</returns>
        T CreateProxy();
    }
}
