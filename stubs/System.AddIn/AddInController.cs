// Stands in for AddInController, AddInEnvironment, AddInProcess and AddInSecurityLevel of the
// framework's System.AddIn, which Mono lacks. An AddInProcess is no process of its own here: the add-ins
// activated "in" it run in AppDomains of their own inside this process (see AddInToken.cs), so its
// ProcessId is this process's and Shutdown unloads those AppDomains.
using System.AddIn.Pipeline;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace System.AddIn.Hosting
{
    public enum AddInSecurityLevel
    {
        Internet,
        Intranet,
        FullTrust,
        Host
    }

    /// <summary>
    /// Controls an activated add-in, found by the host view that Activate returned.
    /// </summary>
    public sealed class AddInController
    {
        private static readonly ConditionalWeakTable<object, AddInController> controllers = new ConditionalWeakTable<object, AddInController>();

        private readonly ContractHandle contractHandle;
        private readonly AppDomain domain;

        internal AddInController(AddInProcess process, ContractHandle contractHandle, AppDomain domain)
        {
            AddInEnvironment = new AddInEnvironment(process);
            this.contractHandle = contractHandle;
            this.domain = domain;
        }

        public AddInEnvironment AddInEnvironment { get; private set; }

        public static AddInController GetAddInController(object addInView)
        {
            if (addInView == null)
            {
                throw new ArgumentNullException("addInView");
            }

            AddInController controller;
            if (!controllers.TryGetValue(addInView, out controller))
            {
                throw new ArgumentException("The object is not a host view that an AddInToken activated.", "addInView");
            }

            return controller;
        }

        /// <summary>
        /// Releases the add-in and, where it has an AppDomain of its own, unloads it.
        /// </summary>
        public void Shutdown()
        {
            contractHandle.Dispose();
            if (domain != null)
            {
                AddInEnvironment.Process.Unload(domain);
            }
        }

        internal static void Register(object addInView, AddInController controller)
        {
            controllers.Add(addInView, controller);
        }
    }

    public sealed class AddInEnvironment
    {
        internal AddInEnvironment(AddInProcess process)
        {
            Process = process;
        }

        public AddInProcess Process { get; private set; }
    }

    public sealed class AddInProcess
    {
        /// <summary>
        /// The host's own process, where Activate(AddInSecurityLevel) runs add-ins.
        /// </summary>
        internal static readonly AddInProcess Current = new AddInProcess(true);

        private readonly bool isCurrentProcess;
        private readonly List<AppDomain> domains = new List<AppDomain>();

        public AddInProcess()
            : this(false)
        {
        }

        private AddInProcess(bool isCurrentProcess)
        {
            this.isCurrentProcess = isCurrentProcess;
            ProcessId = System.Diagnostics.Process.GetCurrentProcess().Id;
        }

        public int ProcessId { get; private set; }

        /// <summary>
        /// Unloads the AppDomains of the add-ins activated in this process.
        /// </summary>
        public bool Shutdown()
        {
            if (isCurrentProcess)
            {
                throw new InvalidOperationException("The host's own process cannot be shut down.");
            }

            AppDomain[] toUnload;
            lock (domains)
            {
                toUnload = domains.ToArray();
            }

            foreach (var domain in toUnload)
            {
                Unload(domain);
            }

            return true;
        }

        internal AppDomain CreateDomain(string friendlyName, string configurationFile)
        {
            var setup = new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = configurationFile
            };
            var domain = AppDomain.CreateDomain(friendlyName, null, setup);
            lock (domains)
            {
                domains.Add(domain);
            }

            return domain;
        }

        internal void Unload(AppDomain domain)
        {
            lock (domains)
            {
                if (!domains.Remove(domain))
                {
                    return;
                }
            }

            AppDomain.Unload(domain);
        }
    }
}
