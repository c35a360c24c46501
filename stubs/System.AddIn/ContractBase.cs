// Stands in for ContractBase and ContractHandle of the framework's System.AddIn, which Mono lacks.
// ContractBase is a MarshalByRefObject, so a contract reaches the other AppDomain as a proxy; see
// AddInToken.cs for where add-ins run.
using System.AddIn.Contract;
using System.Collections.Generic;
using System.Runtime.Remoting;

namespace System.AddIn.Pipeline
{
    /// <summary>
    /// Base of the adapters that implement a contract: counts the lifetime tokens its holders take.
    /// </summary>
    public class ContractBase : MarshalByRefObject, IContract
    {
        private readonly List<int> lifetimeTokens = new List<int>();
        private int lastToken;

        public int AcquireLifetimeToken()
        {
            lock (lifetimeTokens)
            {
                lifetimeTokens.Add(++lastToken);
                return lastToken;
            }
        }

        public void RevokeLifetimeToken(int token)
        {
            lock (lifetimeTokens)
            {
                if (!lifetimeTokens.Remove(token))
                {
                    throw new InvalidOperationException("The lifetime token " + token + " is not held on this contract.");
                }
            }
        }
    }

    /// <summary>
    /// Holds a lifetime token on a contract until it is disposed.
    /// </summary>
    public class ContractHandle : IDisposable
    {
        private readonly int token;

        public ContractHandle(IContract contract)
        {
            if (contract == null)
            {
                throw new ArgumentNullException("contract");
            }

            Contract = contract;
            token = contract.AcquireLifetimeToken();
        }

        public IContract Contract { get; private set; }

        public void Dispose()
        {
            var contract = Contract;
            Contract = null;
            if (contract == null)
            {
                return;
            }

            try
            {
                contract.RevokeLifetimeToken(token);
            }
            catch (AppDomainUnloadedException)
            {
                // The other side is gone already, and its objects with it.
            }
            catch (RemotingException)
            {
            }
        }
    }
}
