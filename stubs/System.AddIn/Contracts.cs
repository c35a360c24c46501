// Stands in for IContract and INativeHandleContract of the framework's System.AddIn.Contract, which
// Mono lacks. Contracts cross the add-in's AppDomain boundary by remoting (ContractBase is a
// MarshalByRefObject); see AddInToken.cs for where add-ins run.
namespace System.AddIn.Contract
{
    /// <summary>
    /// The base of every pipeline contract: the lifetime tokens keep the other side's object alive.
    /// </summary>
    public interface IContract
    {
        int AcquireLifetimeToken();

        void RevokeLifetimeToken(int token);
    }

    /// <summary>
    /// A contract that carries a visual element (see FrameworkElementAdapters).
    /// </summary>
    public interface INativeHandleContract : IContract
    {
    }
}
