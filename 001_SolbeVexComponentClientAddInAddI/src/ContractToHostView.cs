/*
 * Gives a version 1.3 add-in a host view that forwards dialogs, modeless windows, menu notices,
 * focus, message boxes, stored properties and log messages to the host contract. Elements are
 * turned into native handle contracts before crossing. Modeless windows go through the shared
 * adapter context, so the contract the host later closes is the one it was shown. Dialogs are
 * wrapped directly.
 */
using System;
using System.AddIn.Contract;
using System.AddIn.Pipeline;
using System.Collections.Generic;
using System.Windows;
using SolbeVex.Component.Client.AddIn.AddInViews.V1300;
using SolbeVex.Component.Client.AddIn.Contracts;
using SolbeVex.Component.Client.AddIn.Contracts.Data;

namespace SolbeVex.Component.Client.AddIn.AddInSideAdapters
{
    internal class ContractToHostView : ClientHostView
    {
        private readonly IClientHostContract contract;
        private AddInAdapterContext addInAdapterContext;

        /// <summary>
        /// Keeps a lifetime token on the host contract while this view is alive.
        /// </summary>
        private readonly ContractHandle contractHandle;

        public ContractToHostView(AddInAdapterContext addInAdapterContext, IClientHostContract contract)
        {
            this.addInAdapterContext = addInAdapterContext;
            this.contract = contract;

            contractHandle = new ContractHandle(contract);
        }

        public override bool? ShowDialog(FrameworkElement control, string title)
        {
            // A dialog element is wrapped fresh each time and is not registered in the adapter
            // context.
            var nativeHandleContract = FrameworkElementAdapters.ViewToContractAdapter(control);

            return contract.ShowDialog(nativeHandleContract, title);
        }

        public override void CloseDialog(bool? result)
        {
            contract.CloseDialog(result);
        }

        public override void ShowModelessControl(FrameworkElement control, string title, bool resizeable, int defaultWidth, int defaultHeight)
        {
            // Registering the element lets the add-in-side adapter turn the host's later close
            // request back into this element.
            var nativeHandleContract = addInAdapterContext.GetNativeHandleContract(control);
            contract.ShowModelessControl(nativeHandleContract, title, resizeable, defaultWidth, defaultHeight);
        }

        public override void CloseModelessControl(FrameworkElement control)
        {
            // Uses the same cache lookup as ShowModelessControl, so the host receives the contract
            // it already knows. An element that was never shown is wrapped and registered here.
            var nativeHandleContract = addInAdapterContext.GetNativeHandleContract(control);
            contract.CloseModelessControl(nativeHandleContract);
        }

        public override void NotifyMenuItemsChanged()
        {
            contract.NotifyMenuItemsChanged();
        }

        public override void NotifyContextMenuItemsChanged()
        {
            contract.NotifyContextMenuItemsChanged();
        }

        public override void GotFocus()
        {
            contract.GotFocus();
        }

        public override void ShowContextMenu()
        {
            contract.ShowContextMenu();
        }

        public override MessageBoxResult ShowMessageBox(string message, string title, MessageBoxButton options, MessageBoxImage image, MessageBoxResult defaultResult)
        {
            return contract.ShowMessageBox(message, title, options, image, defaultResult);
        }

        public override string LoadProperty(string property)
        {
            return contract.LoadProperty(property);
        }

        public override void SaveProperty(string property, string value)
        {
            contract.SaveProperty(property, value);
        }

        public override void FireLogMessage(SolbeVex.Component.Client.AddIn.AddInViews.V1300.Data.LogMessageEventArgs e)
        {
            // The type enum is cast by its underlying number, so both enums must keep matching
            // values. The Context cast succeeds only when the value is null or a
            // Dictionary<string, object> at run time.
            LogMessageEventArgs args = new LogMessageEventArgs(e.Message,(LogMessageType)e.Type,e.Exception,e.TimeStamp,(Dictionary<string, object>)e.Context);


            contract.FireLogMessage(args);
        }
    }
}
