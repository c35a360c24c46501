namespace SolbeVex.Common.Installer
{
    /// <summary>
    /// A product that an installer puts on the machine (a prerequisite of the suite): whether it is
    /// installed, and how to install it.
    /// </summary>
    public abstract class InstallerProduct
    {
        public string ProductName { get; set; }

        public abstract bool IsInstalled { get; }

        public abstract void Install();
    }
}
