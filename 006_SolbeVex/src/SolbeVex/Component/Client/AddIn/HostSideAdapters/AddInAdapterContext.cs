/*
 * Keeps a two-way cache between WPF elements and the native-handle contracts that carry them
 * across the add-in boundary. A given element or contract is wrapped once, and later lookups in
 * either direction return the same partner. It also holds the converted add-in settings and the
 * contract handle. The two dictionaries are filled and emptied together, and Dispose releases the
 * handle and drops every pairing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.AddIn;
using System.AddIn.Pipeline;
using System.AddIn.Contract;
using SolbeVex.Component.Client.AddIn.Contracts.Data;
using SolbeVex.Component.Client.AddIn.HostViews.Data;

namespace SolbeVex.Component.Client.AddIn.HostSideAdapters
{
    public class AddInAdapterContext : IDisposable
    {
        private readonly ContractHandle contractHandle;
        /// <summary>
        /// Paired with controlToContractMap as inverse maps; every add or remove touches both, so
        /// each entry has a mirror in the other.
        /// </summary>
        private Dictionary<INativeHandleContract, FrameworkElement> contractToControlMap = new Dictionary<INativeHandleContract, FrameworkElement>();
        private Dictionary<FrameworkElement, INativeHandleContract> controlToContractMap = new Dictionary<FrameworkElement, INativeHandleContract>();

        public AddInAdapterContext(HostViews.Data.AddInSettings addInSettings, ContractHandle contractHandle)
        {
            this.AddInSettings = new Contracts.Data.AddInSettings(addInSettings.InstanceId, addInSettings.Host, addInSettings.UserName, addInSettings.EncryptedPassword, addInSettings.Domain, addInSettings.IsAdmin);
            this.contractHandle = contractHandle;
        }

        public void Dispose()
        {
            contractHandle.Dispose();
            contractToControlMap.Clear();
            controlToContractMap.Clear();
        }

        public Contracts.Data.AddInSettings AddInSettings { get; private set; }

        public INativeHandleContract GetNativeHandleContract(FrameworkElement control)
        {
            if (controlToContractMap.ContainsKey(control))
            {
                return controlToContractMap[control];
            }

            // Wrapping a new element here records it in both maps, so a later GetControl with the
            // returned contract gives back this same element instead of creating a second adapter.
            var nativeHandleContract = FrameworkElementAdapters.ViewToContractAdapter(control);
            contractToControlMap.Add(nativeHandleContract, control);
            controlToContractMap.Add(control, nativeHandleContract);

            return nativeHandleContract;
        }

        public FrameworkElement GetControl(INativeHandleContract nativeHandleContract)
        {
            if (contractToControlMap.ContainsKey(nativeHandleContract))
            {
                return contractToControlMap[nativeHandleContract];
            }

            var control = FrameworkElementAdapters.ContractToViewAdapter(nativeHandleContract);
            contractToControlMap.Add(nativeHandleContract, control);
            controlToContractMap.Add(control, nativeHandleContract);

            return control;
        }

        public void UnregisterControl(FrameworkElement control)
        {
            if (!controlToContractMap.ContainsKey(control))
            {
                return;
            }

            // Removing from both maps only forgets the pairing; neither the contract nor the
            // element is disposed here.
            var nativeHandleContract = controlToContractMap[control];

            controlToContractMap.Remove(control);
            contractToControlMap.Remove(nativeHandleContract);
        }
    }
}
