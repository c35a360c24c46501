// Stands in for AddInStore of the framework's System.AddIn, which Mono lacks. It scans a pipeline root
// (Contracts/, AddInViews/, AddInSideAdapters/, HostSideAdapters/ and AddIns/<folder>/) reading the
// pipeline attributes from the metadata with Mono.Cecil, without loading anything and without the
// framework's System.AddIn, and keeps what it found in memory (not in store files) until the next
// Rebuild or UpdateAddIns. See AddInToken.cs for where the add-ins run.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Mono.Cecil;

namespace System.AddIn.Hosting
{
    public static class AddInStore
    {
        private const string AddInAttributeName = "System.AddIn.AddInAttribute";
        private const string AddInBaseAttributeName = "System.AddIn.Pipeline.AddInBaseAttribute";
        private const string AddInAdapterAttributeName = "System.AddIn.Pipeline.AddInAdapterAttribute";
        private const string HostAdapterAttributeName = "System.AddIn.Pipeline.HostAdapterAttribute";
        private const string AddInContractAttributeName = "System.AddIn.Pipeline.AddInContractAttribute";

        private static readonly object syncRoot = new object();
        private static readonly Dictionary<string, PipelineSegments> segmentsByRoot = new Dictionary<string, PipelineSegments>();
        private static readonly Dictionary<string, List<PipelineType>> addInsByFolder = new Dictionary<string, List<PipelineType>>();

        /// <summary>
        /// Scans the pipeline segments and the add-ins of the root again; returns the warnings.
        /// </summary>
        public static string[] Rebuild(string pipelineRootFolderPath)
        {
            var root = NormalizePath(pipelineRootFolderPath);
            var warnings = new List<string>();
            var segments = ScanSegments(root, warnings);
            var addIns = ScanAddIns(Path.Combine(root, "AddIns"), root, warnings);
            lock (syncRoot)
            {
                segmentsByRoot[root] = segments;
                addInsByFolder[Path.Combine(root, "AddIns")] = addIns;
            }

            return warnings.ToArray();
        }

        /// <summary>
        /// Scans the add-ins of an AddIns folder again; returns the warnings.
        /// </summary>
        public static string[] UpdateAddIns(string addInsFolderPath)
        {
            var folder = NormalizePath(addInsFolderPath);
            var warnings = new List<string>();
            var addIns = ScanAddIns(folder, Path.GetDirectoryName(folder), warnings);
            lock (syncRoot)
            {
                addInsByFolder[folder] = addIns;
            }

            return warnings.ToArray();
        }

        /// <summary>
        /// One token for each add-in of root/AddIns that a whole pipeline joins to the host view:
        /// add-in -> [AddInBase] view -> [AddInAdapter] taking that view and implementing an
        /// [AddInContract] -> [HostAdapter] taking that contract and deriving from the host view.
        /// </summary>
        public static Collection<AddInToken> FindAddIns(Type hostViewOfAddIn, string pipelineRootFolderPath)
        {
            if (hostViewOfAddIn == null)
            {
                throw new ArgumentNullException("hostViewOfAddIn");
            }

            var root = NormalizePath(pipelineRootFolderPath);
            var addInsFolder = Path.Combine(root, "AddIns");
            PipelineSegments segments;
            List<PipelineType> addIns;
            lock (syncRoot)
            {
                segmentsByRoot.TryGetValue(root, out segments);
                addInsByFolder.TryGetValue(addInsFolder, out addIns);
            }

            if (segments == null || addIns == null)
            {
                Rebuild(root);
                lock (syncRoot)
                {
                    segments = segmentsByRoot[root];
                    addIns = addInsByFolder[addInsFolder];
                }
            }

            var tokens = new Collection<AddInToken>();
            foreach (var addIn in addIns)
            {
                // Only the first pipeline that fits is kept, so an add-in gives at most one token
                // here. System.AddIn gives one token for each complete pipeline it finds.
                var token = (from view in segments.Views
                             where addIn.Bases.Contains(view.FullName)
                             from adapter in segments.AddInAdapters
                             where adapter.Parameters.Contains(view.FullName)
                             from contract in segments.Contracts
                             where adapter.Bases.Contains(contract.FullName)
                             from hostAdapter in segments.HostAdapters
                             where hostAdapter.Bases.Contains(hostViewOfAddIn.FullName) && hostAdapter.Parameters.Contains(contract.FullName)
                             select new AddInToken(addIn, adapter, contract, hostAdapter, root)).FirstOrDefault();
                if (token != null)
                {
                    tokens.Add(token);
                }
            }

            return tokens;
        }

        internal static string NormalizePath(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            // The callers build their paths with '\' (MONO_IOMAP maps them for the file calls).
            if (Path.DirectorySeparatorChar == '/')
            {
                path = path.Replace('\\', '/');
            }

            var fullPath = Path.GetFullPath(path);
            return fullPath.Length > 1 ? fullPath.TrimEnd(Path.DirectorySeparatorChar) : fullPath;
        }

        private static PipelineSegments ScanSegments(string root, List<string> warnings)
        {
            var searchFolders = new[] { Path.Combine(root, "Contracts"), Path.Combine(root, "AddInViews"), root, AppDomain.CurrentDomain.BaseDirectory };
            return new PipelineSegments
            {
                Contracts = Scan(Path.Combine(root, "Contracts"), AddInContractAttributeName, searchFolders, warnings),
                Views = Scan(Path.Combine(root, "AddInViews"), AddInBaseAttributeName, searchFolders, warnings),
                AddInAdapters = Scan(Path.Combine(root, "AddInSideAdapters"), AddInAdapterAttributeName, searchFolders, warnings),
                HostAdapters = Scan(Path.Combine(root, "HostSideAdapters"), HostAdapterAttributeName, searchFolders, warnings)
            };
        }

        private static List<PipelineType> ScanAddIns(string addInsFolder, string root, List<string> warnings)
        {
            var addIns = new List<PipelineType>();
            if (!Directory.Exists(addInsFolder))
            {
                return addIns;
            }

            foreach (var folder in Directory.GetDirectories(addInsFolder))
            {
                // The add-in's base classes may sit beside it, in AddInViews/ or beside the host.
                var searchFolders = new[] { folder, Path.Combine(root, "AddInViews"), root, AppDomain.CurrentDomain.BaseDirectory };
                addIns.AddRange(Scan(folder, AddInAttributeName, searchFolders, warnings));
            }

            return addIns;
        }

        private static List<PipelineType> Scan(string folder, string attributeName, string[] searchFolders, List<string> warnings)
        {
            var found = new List<PipelineType>();
            if (!Directory.Exists(folder))
            {
                return found;
            }

            using (var resolver = new DefaultAssemblyResolver())
            {
                foreach (var searchFolder in searchFolders.Where(Directory.Exists))
                {
                    resolver.AddSearchDirectory(searchFolder);
                }

                foreach (var file in Directory.GetFiles(folder, "*.dll"))
                {
                    try
                    {
                        using (var module = ModuleDefinition.ReadModule(file, new ReaderParameters { AssemblyResolver = resolver }))
                        {
                            foreach (var type in module.Types)
                            {
                                var attribute = type.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName == attributeName);
                                if (attribute != null)
                                {
                                    found.Add(new PipelineType(file, type, attribute));
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        warnings.Add(file + ": " + e.Message);
                    }
                }
            }

            return found;
        }

        private sealed class PipelineSegments
        {
            public List<PipelineType> Contracts;
            public List<PipelineType> Views;
            public List<PipelineType> AddInAdapters;
            public List<PipelineType> HostAdapters;
        }
    }

    /// <summary>
    /// What the scan keeps of a pipeline type: where it is, its base classes and interfaces, the
    /// types its one-argument constructors take, and the [AddIn] values.
    /// </summary>
    internal sealed class PipelineType
    {
        public PipelineType(string assemblyPath, TypeDefinition type, CustomAttribute attribute)
        {
            AssemblyPath = assemblyPath;
            FullName = type.FullName;
            Bases = new List<string>(type.Interfaces.Select(i => i.InterfaceType.FullName));
            for (var baseType = type.BaseType; baseType != null;)
            {
                Bases.Add(baseType.FullName);
                TypeDefinition definition;
                try
                {
                    definition = baseType.Resolve();
                }
                catch (AssemblyResolutionException)
                {
                    break;
                }

                baseType = definition == null ? null : definition.BaseType;
            }

            Parameters = type.Methods.Where(m => m.IsConstructor && m.IsPublic && !m.IsStatic && m.Parameters.Count == 1)
                             .Select(m => m.Parameters[0].ParameterType.FullName).ToList();

            if (attribute.ConstructorArguments.Count == 1)
            {
                Name = attribute.ConstructorArguments[0].Value as string;
                Version = attribute.Properties.Where(p => p.Name == "Version").Select(p => p.Argument.Value as string).FirstOrDefault();
            }
        }

        public string AssemblyPath { get; private set; }

        public string FullName { get; private set; }

        public List<string> Bases { get; private set; }

        public List<string> Parameters { get; private set; }

        public string Name { get; private set; }

        public string Version { get; private set; }
    }
}
