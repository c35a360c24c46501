using System;
using SolbeVex.Common.Logging.Logger;

namespace SmConnect.ServiceWrappers
{
    /// <summary>
    /// A client of one component instance; Logger is set before Initialize.
    /// </summary>
    public interface IServiceWrapper : IDisposable
    {
        Guid InstanceId { get; }

        ILogger Logger { get; set; }

        void Initialize(WcfSettingsFactory wcfSettingsFactory, Guid instanceId);
    }
}
