using System;
using System.Collections.ObjectModel;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using SolbeVex.Common.Wcf.Helpers;

namespace SolbeVex.Common.Wcf.Attributes
{
    /// <summary>
    /// Put on a service class: every exception its operations throw is reported through
    /// ErrorHandlerHelper.OnError, with the service type as sender. Faults are left as WCF makes them.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ErrorHandlerBehaviorAttribute : Attribute, IServiceBehavior, IErrorHandler
    {
        private Type serviceType;

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            serviceType = serviceDescription.ServiceType;
            foreach (ChannelDispatcherBase dispatcher in serviceHostBase.ChannelDispatchers)
            {
                var channelDispatcher = dispatcher as ChannelDispatcher;
                if (channelDispatcher != null)
                    channelDispatcher.ErrorHandlers.Add(this);
            }
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase,
                                         Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        public bool HandleError(Exception error)
        {
            // Mono hands over the operation's exception still wrapped by the reflection call.
            if (error is TargetInvocationException && error.InnerException != null)
                error = error.InnerException;
            ErrorHandlerHelper.RaiseError(serviceType, error);
            return false;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
        }
    }
}
