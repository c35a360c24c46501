/*
 * Adapts a V1100 add-in view to the host's client add-in contract. Unlike the V1000 adapter, the
 * add-in supplies its own metadata and menus, and this class mostly forwards calls, converting the
 * add-in's menu items into contract menu items on every read. Initialize only builds an
 * AddInContext from the settings and a host view. The add-in receives that context the first time
 * ComponentControl is read, so Initialize must come before that read.
 */
#region

using System;
using System.AddIn.Contract;
using System.AddIn.Pipeline;
using System.Collections.Generic;
using System.Linq;
using SolbeVex.Component.Client.AddIn.AddInViews.V1100;

#endregion

namespace SolbeVex.Component.Client.AddIn.AddInSideAdapters.V1100
{
    [AddInAdapter]
    public class AddInBaseToContract : ContractBase, Contracts.IClientAddInContract
    {
        private readonly ComponentUIAddInView addInBase;

        /// <summary>
        /// Set once the add-in has received its context, so the deferred Initialize call in
        /// ComponentControl runs only once.
        /// </summary>
        private bool addInInitialized;
        private AddInContext addInContext;

        public AddInBaseToContract(ComponentUIAddInView addInBase)
        {
            this.addInBase = addInBase;
        }

        /// <summary>
        /// Nothing is passed to the add-in yet; its own Initialize waits until ComponentControl is
        /// first read.
        /// </summary>
        public void Initialize(Contracts.Data.AddInSettings addInSettings, Contracts.IClientHostContract clientHostContract)
        {
            addInContext = new AddInContext(
                addInSettings.InstanceId,
                new ContractToHostView(clientHostContract), 
                addInSettings.Host,
                addInSettings.UserName,
                addInSettings.EncryptedPassword,
                addInSettings.Domain,
                addInSettings.IsAdmin
            );
        }

        #region IClientAddInContract Members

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

        /// <summary>
        /// Each read builds a fresh converted list, so changes the host makes to it do not reach
        /// the add-in.
        /// </summary>
        public IList<Contracts.Data.MenuItem> MenuItems
        {
            get { return ConvertMenuItems(addInBase.MenuItems); }
        }

        public IList<Contracts.Data.MenuItem> ContextMenuItems
        {
            get { return ConvertMenuItems(addInBase.ContextMenuItems); }
        }

        public int PreferredTabIndex
        {
            get { return -1; }
        }

        /// <summary>
        /// The first read initializes the add-in with the context built in Initialize; later reads
        /// only return the add-in's control.
        /// </summary>
        public INativeHandleContract ComponentControl
        {
            get
            {
                if (!addInInitialized)
                {
                    addInBase.Initialize(addInContext);
                    addInInitialized = true;
                }
                return addInBase.ComponentControl;
            }
        }

        #endregion

        public override object InitializeLifetimeService()
        {
            var lease = base.InitializeLifetimeService();
            if (lease != null)
            {
                var managedLifetimeService = (System.Runtime.Remoting.Lifetime.ILease)lease;
                managedLifetimeService.InitialLeaseTime = TimeSpan.Zero;
            }
            return lease;
        }

        /// <summary>
        /// Closes any open dialog before disposing the add-in.
        /// </summary>
        public void Dispose()
        {
            addInBase.CloseDialog();
            addInBase.Dispose();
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

        public void CloseModelessControl(INativeHandleContract modelessControl)
        {
            addInBase.CloseModelessControl(modelessControl);
        }

        /// <summary>
        /// Converts the items in order; an empty sequence gives an empty list.
        /// </summary>
        private IList<Contracts.Data.MenuItem> ConvertMenuItems(IEnumerable<MenuItem> menuItems)
        {
            return menuItems.Select(ConvertMenuItem).ToList();
        }

        /// <summary>
        /// Makes a recursive deep copy that keeps each MenuItemId, so the Guid the host later
        /// passes to ClickMenuItem or CheckMenuItem matches the add-in's own item. UserObject is
        /// not copied; this adapter identifies items only by Guid.
        /// </summary>
        private Contracts.Data.MenuItem ConvertMenuItem(MenuItem menuItem)
        {
            var convMenuItem = new Contracts.Data.MenuItem(menuItem.MenuItemId)
            {
                IsCheckable = menuItem.IsCheckable,
                IsChecked = menuItem.IsChecked,
                IsEnabled = menuItem.IsEnabled,
                IsSeparator = menuItem.IsSeparator,
                Title = menuItem.Title
            };

            foreach (var menu in menuItem.SubMenuItems)
                convMenuItem.AddSubMenuItem(ConvertMenuItem(menu));
            return convMenuItem;
        }
    }
}
