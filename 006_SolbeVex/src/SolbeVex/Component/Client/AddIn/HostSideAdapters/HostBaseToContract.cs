/*
 * Exposes the host's ClientHostBase to the add-in as an IClientHostContract, forwarding each call
 * and converting contract-side arguments into host-view types. Modeless controls are resolved
 * through the shared AddInAdapterContext, so showing and later closing the same contract yield the
 * same element. Dialogs are wrapped afresh each time. As a ContractBase it is a remotable object
 * whose lease is set never to expire.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.AddIn.Pipeline;
using System.AddIn.Contract;
using System.Runtime.Remoting.Lifetime;
using System.Diagnostics.CodeAnalysis;
using SolbeVex.Component.Client.AddIn.Contracts;
using SolbeVex.Component.Client.AddIn.HostViews;
using SolbeVex.Component.Client.AddIn.Contracts.Data;

namespace SolbeVex.Component.Client.AddIn.HostSideAdapters
{
    public class HostBaseToContract : ContractBase, IClientHostContract
    {
        private ClientHostBase hostBase;
        private AddInAdapterContext addInAdapterContext;

        public HostBaseToContract(AddInAdapterContext addInAdapterContext, ClientHostBase hostBase)
        {
            this.addInAdapterContext = addInAdapterContext;
            this.hostBase = hostBase;
        }

        public override object InitializeLifetimeService()
        {
            var lease = (ILease)base.InitializeLifetimeService();

            if (lease != null)
            {
                // A zero InitialLeaseTime gives the remoting lease an infinite lifetime, so it
                // never times out while the add-in holds a reference.
                lease.InitialLeaseTime = TimeSpan.Zero;
            }

            return lease;
        }

        public bool? ShowDialog(INativeHandleContract nativeHandleContract, string title)
        {
            // Dialog content is wrapped directly and not stored in the adapter context, so nothing
            // needs unregistering when the dialog ends.
            var frameworkElement = FrameworkElementAdapters.ContractToViewAdapter(nativeHandleContract);
            return hostBase.ShowDialog(frameworkElement, title);
        }

        public void CloseDialog(bool? result)
        {
            hostBase.CloseDialog(result);
        }

        public void ShowModelessControl(INativeHandleContract nativeHandleContract, string title, bool resizeable, int defaultWidth, int defaultHeight)
        {
            var frameworkElement = this.addInAdapterContext.GetControl(nativeHandleContract);
            hostBase.ShowModelessControl(frameworkElement, title, resizeable, defaultWidth, defaultHeight);
        }

        public void CloseModelessControl(INativeHandleContract nativeHandleContract)
        {
            // GetControl returns the element cached when ShowModelessControl ran, so the host
            // closes the same content it opened; an unknown contract would instead be wrapped and
            // newly registered.
            var frameworkElement = this.addInAdapterContext.GetControl(nativeHandleContract);
            hostBase.CloseModelessControl(frameworkElement);
        }

        public void NotifyMenuItemsChanged()
        {
            hostBase.NotifyMenuItemsChanged();
        }

        public void NotifyContextMenuItemsChanged()
        {
            hostBase.NotifyContextMenuItemsChanged();
        }

        public void ShowContextMenu()
        {
          hostBase.ShowContextMenu();
        }

        public MessageBoxResult ShowMessageBox(string message, string title, MessageBoxButton options, MessageBoxImage image, MessageBoxResult defaultResult)
        {
            return hostBase.ShowMessageBox(message, title, options, image, defaultResult);
        }

        public void GotFocus()
        {
            hostBase.GotFocus();
        }

        public string LoadProperty(string property)
        {
            return hostBase.LoadProperty(property);
        }

        public void SaveProperty(string property, string value)
        {
            hostBase.SaveProperty(property, value);
        }

        public void FireLogMessage(LogMessageEventArgs e)
        {
            // The log type is cast by its numeric value into the host enum. Context must be a
            // Dictionary<string, object> or null, since the cast throws for any other type.
            var eventArgs = new HostViews.Data.LogMessageEventArgs(e.Message, (HostViews.Data.LogMessageType)e.Type, e.Exception, e.TimeStamp, (Dictionary<string, object>)e.Context);
            hostBase.FireLogMessage(eventArgs);
        }
    }
}
