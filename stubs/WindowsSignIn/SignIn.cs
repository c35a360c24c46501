// Stand-in for Windows sign-in of WCF callers, which Mono lacks: there the service has no caller
// identity (ServiceSecurityContext.Current is null) and [PrincipalPermission] demands are not
// enforced. Under Mono the caller is taken to be the account that runs the service, and the Unix
// groups that list it as a member in the group file (/etc/group by default, lines
// "name:x:gid:member,member") stand for the Windows groups of the role checks (the
// ALREDOR-Client-* groups that the Station Manager creates; add the account to them, e.g.
// "gpasswd -a <user> ALREDOR-Client-Users"). [EnforcePrincipalPermissions] on a service class
// makes every operation demand its [PrincipalPermission] roles from that caller (any one of them
// suffices, as with several Demand attributes), refusing others with an "Access is denied." fault,
// and sets Thread.CurrentPrincipal to the caller for the call. On Windows nothing is replaced.
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Mono.Cecil;
using System.Reflection;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using PrincipalPermissionAttribute = System.Security.Permissions.PrincipalPermissionAttribute;

namespace WindowsSignIn
{
    public static class SignIn
    {
        /// <summary>
        /// The group file whose groups stand for the Windows groups under Mono.
        /// </summary>
        public static string GroupFile = "/etc/group";

        private static bool IsWindows
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        /// <summary>
        /// The Windows identity of the caller of the current operation; under Mono the account that
        /// runs the service.
        /// </summary>
        public static WindowsIdentity CallerIdentity
        {
            get
            {
                ServiceSecurityContext context = ServiceSecurityContext.Current;
                return context != null && context.WindowsIdentity != null ? context.WindowsIdentity : WindowsIdentity.GetCurrent();
            }
        }

        /// <summary>
        /// The principal whose roles are the groups of the identity.
        /// </summary>
        public static IPrincipal GetPrincipal(WindowsIdentity identity)
        {
            if (IsWindows)
            {
                return new WindowsPrincipal(identity);
            }
            string user = identity.Name.Substring(identity.Name.LastIndexOf('\\') + 1);
            string[] groups = File.ReadAllLines(GroupFile)
                .Select(line => line.Split(':'))
                .Where(fields => fields.Length >= 4 && fields[3].Split(',').Contains(user))
                .Select(fields => fields[0])
                .ToArray();
            return new GenericPrincipal(identity, groups);
        }

        internal static bool AppliesHere
        {
            get { return !IsWindows; }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class EnforcePrincipalPermissionsAttribute : Attribute, IServiceBehavior
    {
        /// <summary>
        /// Gives each operation the role check of its implementing method, before the dispatch
        /// operations are built.
        /// </summary>
        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            if (!SignIn.AppliesHere)
            {
                return;
            }
            foreach (OperationDescription operation in serviceDescription.Endpoints.SelectMany(e => e.Contract.Operations))
            {
                MethodInfo method = operation.SyncMethod;
                // Callback operations (their interface is the client's) and operations checked already.
                if (!method.DeclaringType.IsAssignableFrom(serviceDescription.ServiceType) || operation.Behaviors.Find<RoleCheck>() != null)
                {
                    continue;
                }
                InterfaceMapping map = serviceDescription.ServiceType.GetInterfaceMap(method.DeclaringType);
                operation.Behaviors.Add(new RoleCheck(DemandedRoles(map.TargetMethods[Array.IndexOf(map.InterfaceMethods, method)])));
            }
        }

        /// <summary>
        /// The roles of the method's [PrincipalPermission(SecurityAction.Demand)] attributes. These
        /// are declarative security, kept in the metadata rather than as custom attributes, so they
        /// are read with Mono.Cecil.
        /// </summary>
        private static string[] DemandedRoles(MethodInfo method)
        {
            using (ModuleDefinition module = ModuleDefinition.ReadModule(method.Module.FullyQualifiedName))
            {
                var definition = (MethodDefinition)module.LookupToken(method.MetadataToken);
                return definition.SecurityDeclarations
                    .Where(d => d.Action == Mono.Cecil.SecurityAction.Demand)
                    .SelectMany(d => d.SecurityAttributes)
                    .Where(a => a.AttributeType.FullName == typeof(PrincipalPermissionAttribute).FullName)
                    .SelectMany(a => a.Properties.Where(p => p.Name == "Role").Select(p => (string)p.Argument.Value))
                    .ToArray();
            }
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }

    internal class RoleCheck : IOperationBehavior
    {
        private readonly string[] roles;

        public RoleCheck(string[] roles)
        {
            this.roles = roles;
        }

        public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
        {
            dispatchOperation.Invoker = new RoleCheckInvoker(dispatchOperation.Invoker, roles);
        }

        public void Validate(OperationDescription operationDescription)
        {
        }

        public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation)
        {
        }
    }

    internal class RoleCheckInvoker : IOperationInvoker
    {
        private readonly IOperationInvoker inner;
        private readonly string[] roles;

        public RoleCheckInvoker(IOperationInvoker inner, string[] roles)
        {
            this.inner = inner;
            this.roles = roles;
        }

        public bool IsSynchronous
        {
            get { return inner.IsSynchronous; }
        }

        public object[] AllocateInputs()
        {
            return inner.AllocateInputs();
        }

        public object Invoke(object instance, object[] inputs, out object[] outputs)
        {
            IPrincipal caller = Demand();
            IPrincipal previous = Thread.CurrentPrincipal;
            Thread.CurrentPrincipal = caller;
            try
            {
                return inner.Invoke(instance, inputs, out outputs);
            }
            finally
            {
                Thread.CurrentPrincipal = previous;
            }
        }

        public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
        {
            Demand();
            return inner.InvokeBegin(instance, inputs, callback, state);
        }

        public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
        {
            return inner.InvokeEnd(instance, out outputs, result);
        }

        private IPrincipal Demand()
        {
            IPrincipal caller = SignIn.GetPrincipal(SignIn.CallerIdentity);
            if (roles.Length > 0 && !roles.Any(caller.IsInRole))
            {
                // Mono's dispatcher answers with a fault only for a TargetInvocationException (what
                // its own invoker throws for a failing operation); anything else gets no reply.
                throw new TargetInvocationException(new FaultException(new FaultReason("Access is denied."),
                    FaultCode.CreateSenderFaultCode("AccessDenied", "http://schemas.microsoft.com/net/2005/12/windowscommunicationfoundation/dispatcher")));
            }
            return caller;
        }
    }
}
