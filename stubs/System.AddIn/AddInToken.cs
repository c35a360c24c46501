// Stands in for AddInToken of the framework's System.AddIn, which Mono lacks.
// Where the add-ins run:
// - Activate(AddInSecurityLevel): in process, in the host's own AppDomain (the client side's way; its
//   FrameworkElementAdapters pass controls only within one AppDomain).
// - Activate(AddInProcess, AddInSecurityLevel): in an AppDomain of its own, created in this process for
//   the activation; it stands in for the external process the framework would start. Its base
//   directory is the host's (so the add-in shares the host's libraries), its configuration file is the
//   add-in's <assembly>.config, and the pipeline folders and the add-in's folder are resolved on demand.
//   AddInController.Shutdown and AddInProcess.Shutdown unload it.
// The security level is not enforced: add-ins run in full trust.
using System.AddIn.Contract;
using System.AddIn.Pipeline;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace System.AddIn.Hosting
{
    /// <summary>
    /// An add-in found by AddInStore.FindAddIns, with the pipeline that joins it to the host view.
    /// </summary>
    public sealed class AddInToken
    {
        private readonly PipelineType addIn;
        private readonly PipelineType addInAdapter;
        private readonly PipelineType contract;
        private readonly PipelineType hostAdapter;
        private readonly string root;

        internal AddInToken(PipelineType addIn, PipelineType addInAdapter, PipelineType contract, PipelineType hostAdapter, string root)
        {
            this.addIn = addIn;
            this.addInAdapter = addInAdapter;
            this.contract = contract;
            this.hostAdapter = hostAdapter;
            this.root = root;
        }

        public string Name
        {
            get { return addIn.Name; }
        }

        public string Version
        {
            get { return addIn.Version; }
        }

        public T Activate<T>(AddInSecurityLevel trustLevel)
        {
            var folders = AddInSideFolders().Concat(HostSideFolders());
            var addInContract = new AddInActivator().CreateContract(folders.ToArray(), addIn.AssemblyPath, addIn.FullName, addInAdapter.AssemblyPath, addInAdapter.FullName);
            return Connect<T>(addInContract, AddInProcess.Current, null);
        }

        public T Activate<T>(AddInProcess process, AddInSecurityLevel trustLevel)
        {
            if (process == null)
            {
                throw new ArgumentNullException("process");
            }

            var domain = process.CreateDomain("AddIn " + Name + " " + Version, addIn.AssemblyPath + ".config");
            try
            {
                var activator = (AddInActivator)domain.CreateInstanceAndUnwrap(typeof(AddInActivator).Assembly.FullName, typeof(AddInActivator).FullName);
                var addInContract = activator.CreateContract(AddInSideFolders().ToArray(), addIn.AssemblyPath, addIn.FullName, addInAdapter.AssemblyPath, addInAdapter.FullName);
                return Connect<T>(addInContract, process, domain);
            }
            catch
            {
                process.Unload(domain);
                throw;
            }
        }

        private IEnumerable<string> AddInSideFolders()
        {
            return new[] { Path.Combine(root, "AddInViews"), Path.Combine(root, "AddInSideAdapters"), Path.Combine(root, "Contracts"), Path.GetDirectoryName(addIn.AssemblyPath) };
        }

        private IEnumerable<string> HostSideFolders()
        {
            return new[] { Path.Combine(root, "HostSideAdapters"), Path.Combine(root, "Contracts") };
        }

        private T Connect<T>(IContract addInContract, AddInProcess process, AppDomain domain)
        {
            T view;
            // Add-ins may be activated on several threads at once; Mono can fail to load the same
            // host adapter file from two of them at the same time.
            lock (PipelineResolver.LoadLock)
            {
                PipelineResolver.AddFolders(HostSideFolders());
                var hostAdapterType = Assembly.LoadFrom(hostAdapter.AssemblyPath).GetType(hostAdapter.FullName, true);
                view = (T)PipelineResolver.Construct(hostAdapterType, contract.FullName, addInContract);
            }

            AddInController.Register(view, new AddInController(process, new ContractHandle(addInContract), domain));
            return view;
        }
    }

    /// <summary>
    /// Runs in the add-in's AppDomain: creates the add-in and its add-in side adapter.
    /// </summary>
    internal sealed class AddInActivator : MarshalByRefObject
    {
        public IContract CreateContract(string[] folders, string addInPath, string addInTypeName, string adapterPath, string adapterTypeName)
        {
            PipelineResolver.AddFolders(folders);
            var addIn = Activator.CreateInstance(Assembly.LoadFrom(addInPath).GetType(addInTypeName, true));
            var adapterType = Assembly.LoadFrom(adapterPath).GetType(adapterTypeName, true);
            return (IContract)PipelineResolver.Construct(adapterType, null, addIn);
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    /// <summary>
    /// Finds the pipeline's assemblies, which lie outside the AppDomain's base directory, by name.
    /// </summary>
    internal static class PipelineResolver
    {
        private static readonly List<string> folders = new List<string>();

        public static readonly object LoadLock = new object();

        public static void AddFolders(IEnumerable<string> newFolders)
        {
            lock (folders)
            {
                if (folders.Count == 0)
                {
                    AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
                }

                folders.AddRange(newFolders.Where(folder => !folders.Contains(folder)).ToList());
            }
        }

        /// <summary>
        /// Calls the public one-argument constructor that takes the given parameter type (or, with
        /// none given, whatever the argument is).
        /// </summary>
        public static object Construct(Type type, string parameterTypeName, object argument)
        {
            var constructor = type.GetConstructors().First(c => c.GetParameters().Length == 1 &&
                (parameterTypeName == null ? c.GetParameters()[0].ParameterType.IsInstanceOfType(argument) : c.GetParameters()[0].ParameterType.FullName == parameterTypeName));
            return constructor.Invoke(new[] { argument });
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            var fileName = new AssemblyName(args.Name).Name + ".dll";
            string[] snapshot;
            lock (folders)
            {
                snapshot = folders.ToArray();
            }

            var path = snapshot.Select(folder => Path.Combine(folder, fileName)).FirstOrDefault(File.Exists);
            return path == null ? null : Assembly.LoadFrom(path);
        }
    }
}
