// Stands in for FrameworkElementAdapters of the framework's System.Windows.Presentation, which Mono
// lacks (it has no WPF at all). Same-domain wrappers: the element travels inside the contract object,
// so a control passes only between an add-in and a host of one AppDomain, which is where
// AddInToken.Activate(AddInSecurityLevel) runs the add-in (the client side's way). Nothing of WPF is
// loaded until one of these is called, so the server side never needs it.
using System.AddIn.Contract;
using System.Windows;

namespace System.AddIn.Pipeline
{
    public static class FrameworkElementAdapters
    {
        public static INativeHandleContract ViewToContractAdapter(FrameworkElement root)
        {
            return root == null ? null : new FrameworkElementContract(root);
        }

        public static FrameworkElement ContractToViewAdapter(INativeHandleContract nativeHandleContract)
        {
            if (nativeHandleContract == null)
            {
                return null;
            }

            var elementContract = nativeHandleContract as FrameworkElementContract;
            if (elementContract == null)
            {
                throw new InvalidOperationException("The control comes from another AppDomain: only controls of the host's own AppDomain can be adapted.");
            }

            return elementContract.Element;
        }

        private sealed class FrameworkElementContract : ContractBase, INativeHandleContract
        {
            public FrameworkElementContract(FrameworkElement element)
            {
                Element = element;
            }

            public FrameworkElement Element { get; private set; }
        }
    }
}
