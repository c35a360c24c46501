using System;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace SolbeVex.Common.Wcf
{
    /// <summary>
    /// A service host for one service object that serves every call.
    /// </summary>
    public class ServiceHost<T> : ServiceHost
    {
        public ServiceHost(T singleton, params Uri[] baseAddresses)
            : base(singleton, baseAddresses)
        {
            // Mono's ServiceHost leaves out the behavior attributes of the service class (such as
            // ErrorHandlerBehavior), which .NET adds itself.
            foreach (IServiceBehavior behavior in Description.ServiceType.GetCustomAttributes(typeof(IServiceBehavior), true))
            {
                if (!Description.Behaviors.Contains(behavior.GetType()))
                    Description.Behaviors.Add(behavior);
            }
        }

        /// <summary>
        /// Whether faults carry the server's exception details to the client; set before Open.
        /// </summary>
        public bool IncludeExceptionDetailInFaults
        {
            get
            {
                var debug = Description.Behaviors.Find<ServiceDebugBehavior>();
                return debug != null && debug.IncludeExceptionDetailInFaults;
            }
            set
            {
                var debug = Description.Behaviors.Find<ServiceDebugBehavior>();
                if (debug == null)
                {
                    debug = new ServiceDebugBehavior();
                    Description.Behaviors.Add(debug);
                }
                debug.IncludeExceptionDetailInFaults = value;
            }
        }
    }
}
