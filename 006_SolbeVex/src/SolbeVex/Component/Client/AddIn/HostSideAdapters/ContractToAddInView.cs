/*
 * Presents an add-in's IClientAddInContract to the host as a ClientAddInView, forwarding
 * properties and calls to the contract and converting contract-side data into host-view types.
 * Initialize must run before CloseModelessControl, since it creates the AddInAdapterContext that
 * maps modeless controls. That context is shared with the HostBaseToContract handed to the add-in
 * for its calls into the host. Menu items are rebuilt as host-view trees on every read of
 * MenuItems or ContextMenuItems.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.AddIn.Pipeline;
using SolbeVex.Component.Client.AddIn.Contracts;
using SolbeVex.Component.Client.AddIn.HostViews;
using SolbeVex.Component.Client.AddIn.HostViews.Data;

namespace SolbeVex.Component.Client.AddIn.HostSideAdapters
{
    [HostAdapter]
    public class ContractToAddInView : ClientAddInView
    {
        private readonly IClientAddInContract contract;
        private readonly ContractHandle contractHandle;
        private AddInAdapterContext addInAdapterContext;

        public ContractToAddInView(IClientAddInContract contract)
        {
            this.contract = contract;
            // The handle keeps the remote contract alive for the life of this adapter; it is
            // handed to AddInAdapterContext once Initialize runs.
            contractHandle = new ContractHandle(contract);
        }

        public override void Initialize(HostViews.Data.AddInSettings addInSettings, ClientHostBase clientHostBase)
        {
            addInAdapterContext = new AddInAdapterContext(addInSettings, contractHandle);
            contract.Initialize(addInAdapterContext.AddInSettings, new HostBaseToContract(addInAdapterContext, clientHostBase));
        }

        public override void Dispose()
        {
            contract.Dispose();
            // If Initialize ran, the context holds the handle and disposes it; otherwise the
            // handle is disposed directly, so it is released on either path.
            if (addInAdapterContext != null)
            {
                addInAdapterContext.Dispose();
                addInAdapterContext = null;
            }
            else
            {
                contractHandle.Dispose();
            }
        }

        public override Guid InstanceId
        {
            get { return contract.InstanceId; }
        }

        public override string Name
        {
            get { return contract.Name; }
        }


        public override Version Version
        {
            get { return contract.Version; }
        }

        public override DateTime BuildDate
        {
            get { return contract.BuildDate; }
        }

        public override string DisplayName
        {
            get { return contract.DisplayName; }
        }

        public override bool IsLegacy
        {
            get { return contract.IsLegacy; }
        }

        public override FrameworkElement ComponentControl
        {
            // Each read wraps the contract's current control in a new element; unlike modeless
            // controls, it does not go through the adapter context's maps.
            get { return FrameworkElementAdapters.ContractToViewAdapter(contract.ComponentControl); }
        }

        public override IList<MenuItem> MenuItems
        {
            get { return ConvertMenuItems(contract.MenuItems); }
        }

        public override IList<MenuItem> ContextMenuItems
        {
            get { return ConvertMenuItems(contract.ContextMenuItems); }
        }

        public override int PreferredTabIndex
        {
            get { return contract.PreferredTabIndex; }
        }

        public override void CloseModelessControl(FrameworkElement modelessControl)
        {
            // The contract is looked up before unregistering so it is still at hand for the add-in
            // call after the maps forget it. If the control was never registered,
            // GetNativeHandleContract wraps it and the registration is removed at once.
            var nativeHandleContract = addInAdapterContext.GetNativeHandleContract(modelessControl);
            addInAdapterContext.UnregisterControl(modelessControl);
            contract.CloseModelessControl(nativeHandleContract);
        }

        public override void ClickMenuItem(Guid menuItemId)
        {
            contract.ClickMenuItem(menuItemId);
        }
        
        public override void CheckMenuItem(Guid menuItemId, bool isChecked)
        {
            contract.CheckMenuItem(menuItemId, isChecked);
        }

        public override void LostFocus() 
        {
            contract.LostFocus();
        }

        private IList<MenuItem> ConvertMenuItems(IEnumerable<Contracts.Data.MenuItem> menuItems)
        {
            // A null list from the contract stays null rather than becoming empty.
            return menuItems == null ? null : menuItems.Select(ConvertMenuItem).ToList();
        }

        private MenuItem ConvertMenuItem(Contracts.Data.MenuItem menuItem)
        {
            var item = new MenuItem(menuItem.MenuItemId)
                       {
                           IsCheckable = menuItem.IsCheckable,
                           IsChecked = menuItem.IsChecked,
                           IsEnabled = menuItem.IsEnabled,
                           IsSeparator = menuItem.IsSeparator,
                           Title = menuItem.Title
                       };

            // Recursion converts the whole submenu tree depth first, keeping child order.
            foreach (var childMenuItem in menuItem.SubMenuItems)
            {
                item.AddSubMenuItem(ConvertMenuItem(childMenuItem));
            }

            return item;
        }
    }
}
