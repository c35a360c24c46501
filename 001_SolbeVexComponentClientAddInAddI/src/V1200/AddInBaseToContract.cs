/*
 * Adapts a version 1200 add-in view to the same host contract as the 1.3 adapter, forwarding
 * identity, menu, focus and window calls. Unlike 1.3, Initialize hands the add-in a context object
 * built from the contract settings plus a host view, rather than a settings copy. It still creates
 * an adapter context, because the host view and CloseModelessControl use its element and contract
 * maps. Initialize must therefore run before CloseModelessControl.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.AddIn.Contract;
using System.AddIn.Pipeline;
using SolbeVex.Component.Client.AddIn.Contracts.Data;
using SolbeVex.Component.Client.AddIn.AddInViews.V1200;
using SolbeVex.Component.Client.AddIn.Contracts;
using System.Windows;
using MenuItem = SolbeVex.Component.Client.AddIn.Contracts.Data.MenuItem;

namespace SolbeVex.Component.Client.AddIn.AddInSideAdapters.V1200
{
    [AddInAdapter]
    public class AddInBaseToContract : ContractBase, IClientAddInContract
    {
        #region Fields

        private readonly ComponentUIAddInView addInBase;
        /// <summary>
        /// Null until Initialize runs; Dispose skips it in that case.
        /// </summary>
        private AddInAdapterContext addInAdapterContext;

        #endregion

        #region Constructor

        public AddInBaseToContract(ComponentUIAddInView addInBase)
        {
            this.addInBase = addInBase;
        }

        #endregion

        #region IClientAddInContract Members

        public void Initialize(AddInSettings addInSettings, IClientHostContract clientHostContract)
        {
            // The context's own settings copy is not read here; the context is kept for its maps
            // and its host contract handle.
            addInAdapterContext = new AddInAdapterContext(addInSettings, clientHostContract);

            // Settings are passed field by field from the contract object, with the host view
            // placed second, after the instance id.
            var addInContext = new AddInContext(
                addInSettings.InstanceId,
                new ContractToHostView(addInAdapterContext, clientHostContract),
                addInSettings.Host,
                addInSettings.UserName,
                addInSettings.EncryptedPassword,
                addInSettings.Domain,
                addInSettings.IsAdmin);

            addInBase.Initialize(addInContext);
        }

        public void Dispose()
        {
            addInBase.Dispose();

            // Disposing the context after the add-in releases its host contract handle and clears
            // both element maps.
            if (addInAdapterContext != null)
                addInAdapterContext.Dispose();
        }

        public Guid InstanceId
        {
            get { return addInBase.InstanceId; }
        }


        public string Name
        {
            get { return addInBase.Name; }
        }


        public Version Version
        {
            get { return addInBase.Version; }
        }

        public DateTime BuildDate
        {
            get { return addInBase.BuildDate; }
        }


        public Version HostMinimumRequiredVersion
        {
            get { return addInBase.HostMinimumRequiredVersion; }
        }


        public string DisplayName
        {
            get { return addInBase.DisplayName; }
        }


        public bool IsLegacy
        {
            get { return addInBase.IsLegacy; }
        }


        public INativeHandleContract ComponentControl
        {
            get
            {
                // A new contract wrapper is made on each read and is not registered in the adapter
                // context.
                return FrameworkElementAdapters.ViewToContractAdapter(addInBase.ComponentControl);
            }
        }


        public IList<MenuItem> MenuItems
        {
            get
            {
                return ConvertMenuItems(addInBase.MenuItems);
            }
        }


        public IList<MenuItem> ContextMenuItems
        {
            get
            {
                return ConvertMenuItems(addInBase.ContextMenuItems);
            }
        }


        public int PreferredTabIndex
        {
            get { return addInBase.PreferredTabIndex; }
        }


        public override object InitializeLifetimeService()
        {
            // A zero InitialLeaseTime gives the remoting lease no expiry, keeping this adapter
            // reachable from the host. It can only be set while the lease is still in its initial
            // state, as here.
            var lease = (System.Runtime.Remoting.Lifetime.ILease)base.InitializeLifetimeService();
            if (lease != null)
            {
                lease.InitialLeaseTime = TimeSpan.Zero;
            }
            return lease;
        }


        public void ClickMenuItem(Guid menuItemId)
        {
            addInBase.ClickMenuItem(menuItemId);
        }


        public void CheckMenuItem(Guid menuItemId, bool isChecked)
        {
            addInBase.CheckMenuItem(menuItemId, isChecked);
        }


        public void LostFocus()
        {
            addInBase.LostFocus();
        }


        public void CloseModelessControl(INativeHandleContract nativeHandleContract)
        {
            // The lookup happens before UnregisterControl, which needs the element. Both map
            // entries are removed before the add-in is told to close the element.
            var control = addInAdapterContext.GetControl(nativeHandleContract);
            addInAdapterContext.UnregisterControl(control);
            addInBase.CloseModelessControl(control);
        }


        #endregion

        #region Private members

        private IList<MenuItem> ConvertMenuItems(IEnumerable<global::SolbeVex.Component.Client.AddIn.AddInViews.V1200.MenuItem> menuItems)
        {
            // Each top-level item is converted in order into a new list.
            return menuItems.Select(ConvertMenuItem).ToList();
        }

        private MenuItem ConvertMenuItem(global::SolbeVex.Component.Client.AddIn.AddInViews.V1200.MenuItem menuItem)
        {
            var convertedMenuItem = new MenuItem(menuItem.MenuItemId)
            {
                IsCheckable = menuItem.IsCheckable,
                IsChecked = menuItem.IsChecked,
                IsEnabled = menuItem.IsEnabled,
                IsSeparator = menuItem.IsSeparator,
                Title = menuItem.Title
            };


            // Recursion copies the whole submenu tree. An item with children A and B, where B has
            // child C, yields a contract item holding A and B, with C under B.
            foreach (var subMenuItem in menuItem.SubMenuItems)
                convertedMenuItem.AddSubMenuItem(ConvertMenuItem(subMenuItem));


            return convertedMenuItem;
        }


        #endregion
    }
}
