/*
 * Exposes a version 1.3 add-in base to the host through the add-in contract. It forwards identity,
 * menu and focus calls and turns view objects into contract objects. Initialize must run before
 * CloseModelessControl, because Initialize creates the adapter context whose element and contract
 * maps that call reads. Menu trees are rebuilt recursively into contract menu items on each
 * property read. The UI control is wrapped as a native handle contract on each read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.AddIn.Contract;
using System.AddIn.Pipeline;
using SolbeVex.Component.Client.AddIn.Contracts.Data;
using SolbeVex.Component.Client.AddIn.AddInViews.V1300;
using SolbeVex.Component.Client.AddIn.Contracts;
using System.Windows;

namespace SolbeVex.Component.Client.AddIn.AddInSideAdapters
{
    [AddInAdapter]
    public class AddInBaseToContract : ContractBase, IClientAddInContract
    {
        #region Fields

        private readonly ClientAddInBase addInBase;
        /// <summary>
        /// Null until Initialize runs; Dispose checks for that case.
        /// </summary>
        private AddInAdapterContext addInAdapterContext;

        #endregion

        #region Constructor

        public AddInBaseToContract(ClientAddInBase addInBase)
        {
            this.addInBase = addInBase;
        }

        #endregion

        #region IClientAddInContract Members

        public void Initialize(AddInSettings addInSettings, IClientHostContract clientHostContract)
        {
            addInAdapterContext = new AddInAdapterContext(addInSettings, clientHostContract);


            // The add-in receives the view-side settings copy and a host view that shares this
            // context, so controls it shows modelessly are registered in the same maps.
            addInBase.Initialize(
                addInAdapterContext.AddInSettings,
                 new ContractToHostView(addInAdapterContext, clientHostContract));
        }

        public void Dispose()
        {
            addInBase.Dispose();

            // Disposing the context releases its host contract handle and clears the element maps.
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
                // Each read wraps the element anew; the result is not stored in the adapter
                // context's maps.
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
            // Setting InitialLeaseTime to zero gives the remoting lease no expiry, so this adapter
            // stays reachable from the host. The property can only be set here, while the lease is
            // still in its initial state.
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
            // The lookup comes first because UnregisterControl needs the element. After it, both
            // map entries are gone and the add-in receives the element itself.
            var control = addInAdapterContext.GetControl(nativeHandleContract);
            addInAdapterContext.UnregisterControl(control);
            addInBase.CloseModelessControl(control);
        }


        #endregion

        #region Private members

        private IList<MenuItem> ConvertMenuItems(IEnumerable<global::SolbeVex.Component.Client.AddIn.AddInViews.V1300.Data.MenuItem> menuItems)
        {
            // A null list yields null rather than an empty list.
            if(menuItems != null)
                return menuItems.Select(ConvertMenuItem).ToList();

            return null;
        }

        private MenuItem ConvertMenuItem(global::SolbeVex.Component.Client.AddIn.AddInViews.V1300.Data.MenuItem menuItem)
        {
            var convertedMenuItem = new MenuItem(menuItem.MenuItemId)
            {
                IsCheckable = menuItem.IsCheckable,
                IsChecked = menuItem.IsChecked,
                IsEnabled = menuItem.IsEnabled,
                IsSeparator = menuItem.IsSeparator,
                Title = menuItem.Title
            };


            // Depth-first recursion keeps order and nesting. A parent with children A and B, where
            // B has child C, becomes a contract item holding A and B, with C under B.
            foreach (var subMenuItem in menuItem.SubMenuItems)
                convertedMenuItem.AddSubMenuItem(ConvertMenuItem(subMenuItem));


            return convertedMenuItem;
        }


        #endregion
    }
}
