using System;

namespace SolbeVex.StationManager.Service.Interface
{
    public delegate void ServiceActivityHandler();

    public delegate void ServiceUpdateHandler(string decompressedDir, string appDir);

    public delegate void ServiceStreamingHandler();

    public delegate void ServiceExitHandler();

    /// <summary>
    /// The Station Manager core as the Windows service sees it across the AppDomain boundary
    /// (RemoteHost&lt;IService&gt;): the core is a MarshalByRefObject that implements it, and its
    /// events call back into the service's domain.
    /// </summary>
    public interface IService
    {
        event ServiceActivityHandler OnServiceActivity;

        event ServiceUpdateHandler OnServiceUpdate;

        void Initialize(Guid instanceId, string[] args);

        void Start();

        void Stop();
    }
}
