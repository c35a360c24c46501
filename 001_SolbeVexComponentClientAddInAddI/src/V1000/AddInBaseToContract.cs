/*
 * Adapts a V1000 add-in view to the host's client add-in contract. Initialize must run before most
 * members: it stores the settings, creates the host view that shares one AddInAdapterContext with
 * this adapter, and passes the settings to the add-in. The add-in adds menus through that host
 * view into the shared context. The host reads them here and clicks or checks them by Guid, and
 * each Guid is mapped back to the item's tag before it reaches the add-in. Version, display name
 * and build date are worked out by reflection over the add-in's type and assembly.
 */
#region

using System;
using System.AddIn;
using System.AddIn.Contract;
using System.AddIn.Pipeline;
using System.Collections.Generic;
using System.Windows;
using SolbeVex.Component.Client.AddIn.AddInViews;

#endregion

namespace SolbeVex.Component.Client.AddIn.AddInSideAdapters.V1000
{
    [AddInAdapter]
    public class AddInBaseToContract : ContractBase, Contracts.IClientAddInContract
    {
        private readonly ComponentUIAddInView addInBase;

        private Contracts.Data.AddInSettings addInSettings;

        private ContractToHostView contractToHostView;
        /// <summary>
        /// Created in the constructor so it already exists when Initialize hands it to the host
        /// view; from then on both sides read and write the same menu lists.
        /// </summary>
        private AddInAdapterContext addInAdapterContext;

        public AddInBaseToContract(ComponentUIAddInView addInBase)
        {
            this.addInBase = addInBase;
            addInAdapterContext = new AddInAdapterContext();
        }

        public void Initialize(Contracts.Data.AddInSettings addInSettings, Contracts.IClientHostContract clientHostContract)
        {
            this.addInSettings = addInSettings;
            contractToHostView = new ContractToHostView(clientHostContract, addInAdapterContext);
            // The settings are passed field by field; the add-in does not receive the host view
            // here, only later through ComponentControl.
            addInBase.Initialize(addInSettings.InstanceId, addInSettings.Host, addInSettings.UserName,
                addInSettings.EncryptedPassword, addInSettings.Domain, addInSettings.IsAdmin);
        }

        /// <summary>
        /// Closes any open dialog before disposing the add-in's control, then drops the references,
        /// so InstanceId and the menu properties are not usable afterwards.
        /// </summary>
        public void Dispose()
        {
            addInBase.CloseDialog();
            addInBase.DisposeControl();
            this.addInSettings = null;
            this.contractToHostView = null;
            this.addInAdapterContext = null;
        }

        /// <summary>
        /// Reads the stored settings, so it only works between Initialize and Dispose.
        /// </summary>
        public Guid InstanceId
        {
            get 
            {
                return addInSettings.InstanceId;
            }
        }

        public string Name
        {
            get
            {
                return addInBase.GetName();
            }
        }

        /// <summary>
        /// Prefers the Version string of the first AddInAttribute on the add-in type, inherited
        /// ones included. When there is none, or its Version is null, the assembly version is used
        /// instead. The string is parsed with new Version, so "1.2.3" gives 1.2.3 and a malformed
        /// string throws.
        /// </summary>
        public Version Version
        {
            get
            {
                var attribs = addInBase.GetType().GetCustomAttributes(
                    typeof(AddInAttribute), true);

                if (attribs.Length > 0 && ((AddInAttribute)attribs[0]).Version != null) 
                {
                    var attrib = (AddInAttribute)attribs[0];
                    return new Version(attrib.Version);
                }
                else
                {
                    return addInBase.GetType().Assembly.GetName().Version;
                }
            }
        }

        /// <summary>
        /// Always derived from the assembly version, not from the attribute, using its build and
        /// revision numbers.
        /// </summary>
        public DateTime BuildDate
        {
            get 
            {
                var version = addInBase.GetType().Assembly.GetName().Version;
                return GetBuildDate(version);
            }
        }

        public Version HostMinimumRequiredVersion
        {
            get 
            {
                return new Version(3, 0 , 0 );
            }
        }

        /// <summary>
        /// Three known attribute names are shown under other labels with the attribute version
        /// appended, so Name "VideoEncoderUI" with Version "2.0" gives "VideoEncoder 2.0". Any
        /// other name is shown as name, space, version. Without an AddInAttribute only the assembly
        /// name is returned, with no version.
        /// </summary>
        public string DisplayName
        {
            get
            {
                var attribs = addInBase.GetType().GetCustomAttributes(
                    typeof(AddInAttribute), true);

                if (attribs.Length > 0)
                {
                    var attrib = (AddInAttribute) attribs[0];

                    switch (attrib.Name)
                    {
                        case "MediaEncoderUI":
                            return "AudioEncoder " + attrib.Version;

                        case "MediaProxyUI":
                            return "MediaProxy " + attrib.Version;

                        case "VideoEncoderUI":
                            return "VideoEncoder " + attrib.Version;

                        default:
                            return attrib.Name + " " + attrib.Version;
                    }
                }
                else 
                {
                    return addInBase.GetType().Assembly.GetName().Name;
                }
            }
        }

        public virtual bool IsLegacy
        {
            get 
            {
                return true;
            }
        }

        public INativeHandleContract ComponentControl
        {
            get
            {
                // The add-in receives the host view here rather than in Initialize; reading this
                // before Initialize would hand it a null view.
                return addInBase.GetControl(contractToHostView);
            }
        }

        public IList<Contracts.Data.MenuItem> MenuItems
        {
            get 
            {
                return addInAdapterContext.MenuItems;
            }
        }

        public IList<Contracts.Data.MenuItem> ContextMenuItems
        {
            get
            {
                // Returns a filtered copy rather than the shared list, so trimming separators
                // never changes what the add-in has registered.
                return RemoveContextMenuEndingSeparators(addInAdapterContext.ContextMenuItems);
            }
        }

        public int PreferredTabIndex
        {
            get 
            {
                return -1;
            }
        }

        /// <summary>
        /// A zero InitialLeaseTime on a remoting lease means the lease never expires, so this
        /// cross-domain object stays reachable as long as the host holds it; the null check covers
        /// the case where no lease is returned.
        /// </summary>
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

        public void CloseModelessControl(INativeHandleContract modelessControl)
        {
            addInBase.CloseModelessControl(modelessControl);
        }
        
        /// <summary>
        /// The host only knows the Guid, while the V1000 add-in identifies items by tag, so the
        /// item's UserObject string is forwarded.
        /// </summary>
        public void ClickMenuItem(Guid menuItemId)
        {
            var menuItem = addInAdapterContext.FindMenuItem(menuItemId);
            addInBase.ClickMenuItem(menuItem.UserObject.ToString());
        }

        public void CheckMenuItem(Guid menuItemId, bool isChecked)
        {
            var menuItem = addInAdapterContext.FindMenuItem(menuItemId);
            addInBase.CheckMenuItem(menuItem.UserObject.ToString(), isChecked);
        }

        public void LostFocus()
        {
            
        }

        /// <summary>
        /// For example, Build 100 and Revision 1800 add 100 days and 3600 seconds, which is one
        /// hour, to the base date.
        /// </summary>
        private DateTime GetBuildDate(Version version)
        {
            //Build Date = January 1, 2000 + Build Number days + Revision Number * 2 seconds
            DateTime buildDate = new DateTime(2000, 1, 1);
            buildDate = buildDate.AddDays(version.Build);
            buildDate = buildDate.AddSeconds(version.Revision * 2);

            //Handle daylight savings.
            if (TimeZone.IsDaylightSavingTime(DateTime.Now,
                TimeZone.CurrentTimeZone.GetDaylightChanges(DateTime.Now.Year)))
            {
                // The hour is added when the current moment, not the build date, falls in daylight
                // saving time, so the same assembly can report different build times at different
                // points in the year.
                buildDate= buildDate.AddHours(1);
            }

            return buildDate;
        }

        /// <summary>
        /// Drops one trailing separator from the top-level list, and through the overload from each
        /// sub menu, copying every kept item. Items are compared by reference with the last
        /// element, so [A, separator, B, separator] becomes [A, separator, B], and a list ending in
        /// two separators keeps the first of them. An empty list gives an empty list.
        /// </summary>
        private IList<Contracts.Data.MenuItem> RemoveContextMenuEndingSeparators(IList<Contracts.Data.MenuItem> contextMenuItems)
        {
            //Removes separators at the end of context menu items
            IList<Contracts.Data.MenuItem> returnContextMenuItems = new List<Contracts.Data.MenuItem>();

            foreach(var menuItem in contextMenuItems)
            {
                // When this holds, the item is the last element, so breaking here skips only that
                // one item.
                if (menuItem.IsSeparator && menuItem == contextMenuItems[contextMenuItems.Count - 1])
                {
                    break;
                }
                else
                {
                    returnContextMenuItems.Add(RemoveContextMenuEndingSeparators(menuItem));
                }
            }

            return returnContextMenuItems; 
        }

        /// <summary>
        /// Builds a new item with the same Guid, flags, title and tag, then adds copies of its sub
        /// items with any trailing separator dropped, recursing to every depth.
        /// </summary>
        private Contracts.Data.MenuItem RemoveContextMenuEndingSeparators(Contracts.Data.MenuItem contextMenuItem)
        {
            //Removes separators at the end of context sub menu items
            var returnContextMenuItem = new Contracts.Data.MenuItem(contextMenuItem.MenuItemId)
            {
                IsCheckable = contextMenuItem.IsCheckable,
                IsChecked = contextMenuItem.IsChecked,
                IsEnabled = contextMenuItem.IsEnabled,
                IsSeparator = contextMenuItem.IsSeparator,
                Title = contextMenuItem.Title,
                UserObject = contextMenuItem.UserObject
            };
            
            // SubMenuItems is indexed through Length, so it is an array, and its last element is
            // read again on each pass.
            foreach (var contextSubMenuItem in contextMenuItem.SubMenuItems)
            {
                if (contextSubMenuItem.IsSeparator &&
                    contextSubMenuItem == contextMenuItem.SubMenuItems[contextMenuItem.SubMenuItems.Length - 1])
                {
                    break;
                }
                else
                {
                    returnContextMenuItem.AddSubMenuItem(RemoveContextMenuEndingSeparators(contextSubMenuItem));
                }   
            }

            return returnContextMenuItem;
        }
    }
}
