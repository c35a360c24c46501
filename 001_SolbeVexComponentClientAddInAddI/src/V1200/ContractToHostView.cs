/*
 * Serves as the host view for version 1200 add-ins. It forwards dialogs, modeless windows, menu
 * notices, focus, message boxes, stored properties and log messages to the host contract. Modeless
 * windows are mapped through the shared adapter context so show and close refer to the same
 * contract; dialogs are wrapped directly. Log messages are widened to the contract's log event
 * shape.
 */
using System;
using System.AddIn.Contract;
using System.AddIn.Pipeline;
using System.Collections.Generic;
using System.Windows;
using SolbeVex.Component.Client.AddIn.AddInViews.V1200;
using SolbeVex.Component.Client.AddIn.Contracts;

namespace SolbeVex.Component.Client.AddIn.AddInSideAdapters.V1200
{
    internal class ContractToHostView : FrameworkAddInView
    {
        private readonly IClientHostContract contract;
        private AddInAdapterContext addInAdapterContext;

        /// <summary>
        /// Holds a lifetime token on the host contract for as long as this view exists.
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
            // The dialog element is wrapped anew each time and is not cached.
            var nativeHandleContract = FrameworkElementAdapters.ViewToContractAdapter(control);

            return contract.ShowDialog(nativeHandleContract, title);
        }

        public override void CloseDialog(bool? result)
        {
            contract.CloseDialog(result);
        }

        public override void ShowModelessControl(FrameworkElement control, string title, bool resizeable, int defaultWidth, int defaultHeight)
        {
            // Registers the element so the add-in-side adapter can turn the host's later close
            // request back into it.
            var nativeHandleContract = addInAdapterContext.GetNativeHandleContract(control);
            contract.ShowModelessControl(nativeHandleContract, title, resizeable, defaultWidth, defaultHeight);
        }

        public override void CloseModelessControl(FrameworkElement control)
        {
            // Looks up the contract registered at show time. An element that was never shown is
            // wrapped and registered now.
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

        public override void FireLogMessage(SolbeVex.Component.Client.AddIn.AddInViews.V1200.LogMessageEventArgs e)
        {
            // The type enum is cast by its numeric value, so the two enums must agree. The
            // exception is passed as null and the context as a fresh empty dictionary.
            SolbeVex.Component.Client.AddIn.Contracts.Data.LogMessageEventArgs args = new SolbeVex.Component.Client.AddIn.Contracts.Data.LogMessageEventArgs(e.Message, (SolbeVex.Component.Client.AddIn.Contracts.Data.LogMessageType)e.Type, null, e.TimeStamp, new Dictionary<string, object>());

            contract.FireLogMessage(args);
        }
    }
}
