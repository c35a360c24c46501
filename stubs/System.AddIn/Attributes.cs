// Stands in for the pipeline attributes of the framework's System.AddIn (System.AddIn.dll and
// System.AddIn.Contract.dll), which Mono lacks. AddInStore finds them in the metadata by their full
// names (through Mono.Cecil), so reading them needs neither the framework's System.AddIn nor loading
// the scanned assemblies. Add-ins run as AddInToken.cs says.
namespace System.AddIn
{
    /// <summary>
    /// Marks an add-in: the class that AddInStore finds in AddIns/&lt;folder&gt;/ and activates.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddInAttribute : Attribute
    {
        public AddInAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public string Version { get; set; }

        public string Publisher { get; set; }

        public string Description { get; set; }
    }
}

namespace System.AddIn.Pipeline
{
    /// <summary>
    /// Marks an add-in view (AddInViews/): the base that add-ins derive from.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
    public sealed class AddInBaseAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks an add-in side adapter (AddInSideAdapters/): takes an add-in view, implements a contract.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddInAdapterAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a host side adapter (HostSideAdapters/): takes a contract, derives from a host view.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class HostAdapterAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a pipeline contract (Contracts/).
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class AddInContractAttribute : Attribute
    {
    }
}
