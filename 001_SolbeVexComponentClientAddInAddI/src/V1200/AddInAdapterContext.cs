/*
 * Owns the per-instance state of a V1200 add-in adapter. It builds the AddInContext handed to the
 * add-in, with a host view that points back at this context, and keeps a two-way cache between WPF
 * elements and native handle contracts. Converting the same control or contract twice therefore
 * returns the same counterpart instead of a new adapter, until the pair is unregistered or the
 * context is disposed.
 */
#region

using System;
using System.AddIn.Contract;
using System.AddIn.Pipeline;
using System.Collections.Generic;
using System.Windows;
using SolbeVex.Component.Client.AddIn.AddInViews.V1200;

#endregion

namespace SolbeVex.Component.Client.AddIn.AddInSideAdapters.V1200
{
    public class AddInAdapterContext : IDisposable
    {
        #region Private Fields

        /// <summary>
        /// Holds a lifetime token on the host contract until Dispose releases it.
        /// </summary>
        private readonly ContractHandle contractHandle;

        /// <summary>
        /// The two maps mirror each other: each pair is added to both and removed from both.
        /// </summary>
        private Dictionary<INativeHandleContract, FrameworkElement> contractToControlMap =
            new Dictionary<INativeHandleContract, FrameworkElement>();

        private Dictionary<FrameworkElement, INativeHandleContract> controlToContractMap =
            new Dictionary<FrameworkElement, INativeHandleContract>();

        #endregion Private Fields

        #region Public Constructors

        public AddInAdapterContext(Contracts.Data.AddInSettings contractAddInSettings, Contracts.IClientHostContract clientHostContract)
        {
            AddInContext = new AddInContext(
                contractAddInSettings.InstanceId,
                new ContractToHostView(this, clientHostContract), 
                contractAddInSettings.Host,
                contractAddInSettings.UserName,
                contractAddInSettings.EncryptedPassword,
                contractAddInSettings.Domain,
                contractAddInSettings.IsAdmin
            );

            contractHandle = new ContractHandle(clientHostContract);
        }

        #endregion Public Constructors

        #region Public Properties

        public AddInContext AddInContext { get; private set; }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Releases the lifetime handle on the host contract and forgets every cached pair; the
        /// cached controls themselves are not disposed.
        /// </summary>
        public void Dispose()
        {
            contractHandle.Dispose();
            contractToControlMap.Clear();
            controlToContractMap.Clear();
        }

        /// <summary>
        /// Returns the cached contract for a known control; otherwise wraps the control with
        /// FrameworkElementAdapters and records the pair in both directions.
        /// </summary>
        public INativeHandleContract GetNativeHandleContract(FrameworkElement control)
        {
            if (controlToContractMap.ContainsKey(control))
            {
                return controlToContractMap[control];
            }

            var nativeHandleContract = FrameworkElementAdapters.ViewToContractAdapter(control);

            contractToControlMap.Add(nativeHandleContract, control);
            controlToContractMap.Add(control, nativeHandleContract);

            return nativeHandleContract;
        }

        /// <summary>
        /// Reverse of GetNativeHandleContract: a contract from the host is wrapped once, and the
        /// same element is returned on later calls.
        /// </summary>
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

        /// <summary>
        /// Unknown controls are ignored. Removing both entries means a later request for the same
        /// control creates a new contract.
        /// </summary>
        public void UnregisterControl(FrameworkElement control)
        {
            if (!controlToContractMap.ContainsKey(control)) return;

            var contract = controlToContractMap[control];
            controlToContractMap.Remove(control);
            contractToControlMap.Remove(contract);
        }

        #endregion Public Methods
    }
}
