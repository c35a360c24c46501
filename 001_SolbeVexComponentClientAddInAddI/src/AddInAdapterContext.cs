/*
 * Keeps a two-way cache between WPF elements and the native handle contracts that carry them
 * across the add-in boundary, so a registered element maps to one contract and back. The
 * add-in-side adapters create one in Initialize and route modeless show and close calls through
 * its lookups. The 1.3 adapter also takes the view-side settings from it. Dispose releases the
 * host contract handle and empties both maps.
 */
using System;
using System.AddIn.Pipeline;
using System.Windows;
using System.AddIn.Contract;
using SolbeVex.Component.Client.AddIn.Contracts.Data;
using SolbeVex.Component.Client.AddIn.Contracts;
using System.Collections.Generic;

namespace SolbeVex.Component.Client.AddIn.AddInSideAdapters
{
    public class AddInAdapterContext : IDisposable
    {
        /// <summary>
        /// Holds a lifetime token on the host contract while this context lives; Dispose releases
        /// it.
        /// </summary>
        private readonly ContractHandle contractHandle;
        /// <summary>
        /// Both maps are written, removed and cleared together, so each entry has its mirror in the
        /// other.
        /// </summary>
        private Dictionary<INativeHandleContract, FrameworkElement> contractToControlMap = new Dictionary<INativeHandleContract, FrameworkElement>();
        private Dictionary<FrameworkElement, INativeHandleContract> controlToContractMap = new Dictionary<FrameworkElement, INativeHandleContract>();

        public AddInAdapterContext(AddInSettings contractAddInSettings, IClientHostContract clientHostContract)
        {
            AddInSettings = new global::SolbeVex.Component.Client.AddIn.AddInViews.V1300.Data.AddInSettings(contractAddInSettings.InstanceId, contractAddInSettings.Host, contractAddInSettings.UserName, contractAddInSettings.EncryptedPassword, contractAddInSettings.Domain, contractAddInSettings.IsAdmin);
            contractHandle = new ContractHandle(clientHostContract);
        }


        #region IDisposable Members

        public void Dispose()
        {
            contractHandle.Dispose();

            contractToControlMap.Clear();
            controlToContractMap.Clear();
        }

        #endregion


        public global::SolbeVex.Component.Client.AddIn.AddInViews.V1300.Data.AddInSettings AddInSettings { get; private set; }

        /// <summary>
        /// Returns the cached contract for a known element. Otherwise it wraps the element once and
        /// registers it, so later show and close calls hand the host the same contract.
        /// </summary>
        public INativeHandleContract GetNativeHandleContract(FrameworkElement control)
        {
            if (controlToContractMap.ContainsKey(control))
                return controlToContractMap[control];


            INativeHandleContract nativeHandleContract = FrameworkElementAdapters.ViewToContractAdapter(control);

            contractToControlMap.Add(nativeHandleContract, control);
            controlToContractMap.Add(control, nativeHandleContract);


            return nativeHandleContract;
        }


        /// <summary>
        /// Reverse lookup used when the host closes a window. An unknown contract is wrapped as a
        /// new element and registered before it is returned.
        /// </summary>
        public FrameworkElement GetControl(INativeHandleContract nativeHandleContract)
        {
            if (contractToControlMap.ContainsKey(nativeHandleContract))
                return contractToControlMap[nativeHandleContract];

            FrameworkElement control = FrameworkElementAdapters.ContractToViewAdapter(nativeHandleContract);

            contractToControlMap.Add(nativeHandleContract, control);
            controlToContractMap.Add(control, nativeHandleContract);
            return control;
        }

        /// <summary>
        /// Unknown elements are ignored. The contract is read before removal because it is the key
        /// for the reverse map.
        /// </summary>
        public void UnregisterControl(FrameworkElement control)
        {
            if (!controlToContractMap.ContainsKey(control))
                return;

            var nativeHandleContract = controlToContractMap[control];
            controlToContractMap.Remove(control);
            contractToControlMap.Remove(nativeHandleContract);
        }
    }
}
