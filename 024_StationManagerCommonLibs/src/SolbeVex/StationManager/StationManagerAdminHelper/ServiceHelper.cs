/*
 * Wraps ServiceController to query, start and stop one named Windows service on the local or a
 * remote machine. Every operation creates and disposes its own controller, so each status read is
 * fresh. Start and Stop block until the target status is reached or Timeout elapses.
 */
using System;
using System.Security.Principal;
using System.ServiceProcess;

namespace SolbeVex.StationManager.StationManagerAdminHelper
{
    public class ServiceHelper
    {
        public ServiceHelper(string address, string serviceName, TimeSpan timeout)
        {
            // Sets the principal policy for the whole AppDomain to Windows principals, not just
            // for this instance.
            AppDomain.CurrentDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);
            ServiceName = serviceName;
            Address = address;
            Timeout = timeout;
        }

        public string ServiceName { get; set; }

        public string Address { get; set; }

        public TimeSpan Timeout { get; set; }

        /// <summary>
        /// Only the literal localhost, in any letter case, counts as local. Any other name,
        /// including the machine's own, goes through the remote constructor.
        /// </summary>
        public bool IsLocal {
            get { return string.Equals(Address, "localhost", StringComparison.InvariantCultureIgnoreCase); }
        }

        /// <summary>
        /// Returns false when the status cannot be read, for example for an unknown service.
        /// IsStopped and IsStarted can therefore both be false at once.
        /// </summary>
        public bool IsStopped()
        {
            using (ServiceController controller = GetServiceController())
            {
                try
                {
                    return controller.Status == ServiceControllerStatus.Stopped;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }
        }

        public bool IsStarted()
        {
            using (ServiceController controller = GetServiceController())
            {
                try
                {
                    return controller.Status == ServiceControllerStatus.Running;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }
        }

        public void Start()
        {
            using (ServiceController controller = GetServiceController())
            {
                controller.Start();
                // WaitForStatus throws System.ServiceProcess.TimeoutException if Running is not
                // reached within Timeout.
                controller.WaitForStatus(ServiceControllerStatus.Running, Timeout);
            }
        }

        /// <summary>
        /// Same as Start, but passes args to the service's start routine.
        /// </summary>
        public void Start(string[] args)
        {
            using (ServiceController controller = GetServiceController())
            {
                controller.Start(args);
                controller.WaitForStatus(ServiceControllerStatus.Running, Timeout);
            }
        }

        public void Stop()
        {
            using (ServiceController controller = GetServiceController())
            {
                controller.Stop();
                // Blocks up to Timeout for Stopped and throws if it is not reached.
                controller.WaitForStatus(ServiceControllerStatus.Stopped, Timeout);
            }
        }

        private ServiceController GetServiceController()
        {
            return IsLocal ? new ServiceController(ServiceName) : new ServiceController(ServiceName, Address);
        }
    }
}
