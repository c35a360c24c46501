using System;
using System.ServiceProcess;

namespace SolbeVex.StationManagerClient.Core
{
    /// <summary>
    /// Reads the state of a Windows service on this machine or on the machine at address.
    /// </summary>
    public class ServiceHelper
    {
        private readonly bool isLocal;
        private readonly string address;
        private readonly string serviceName;

        public ServiceHelper(bool isLocal, string address, string serviceName)
        {
            this.isLocal = isLocal;
            this.address = address;
            this.serviceName = serviceName;
        }

        /// <summary>
        /// Null when the state can't be read (service not installed, machine not reachable).
        /// </summary>
        public bool? IsRunning
        {
            get
            {
                using (var controller = isLocal ? new ServiceController(serviceName) : new ServiceController(serviceName, address))
                {
                    try
                    {
                        return controller.Status == ServiceControllerStatus.Running;
                    }
                    catch (InvalidOperationException)
                    {
                        return null;
                    }
                }
            }
        }
    }
}
