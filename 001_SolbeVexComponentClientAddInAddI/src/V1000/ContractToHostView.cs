/*
 * Implements the V1000 host view that the add-in calls, turning each call into a call on the host
 * contract. Every call carries an instance id that is ignored, since the contract is already bound
 * to one add-in instance. Dialogs, message boxes, persistence, focus and log calls pass straight
 * through. Menu items, however, are built locally in the AddInAdapterContext shared with the
 * adapter, and the host is only told to reread them when UpdateMenu is called.
 */
#region

using System;
using System.AddIn.Contract;
using System.AddIn.Pipeline;
using System.Windows;
using SolbeVex.Component.Client.AddIn.AddInViews;

#endregion

namespace SolbeVex.Component.Client.AddIn.AddInSideAdapters.V1000
{
    class ContractToHostView :  FrameworkAddInView
    {
        private readonly Contracts.IClientHostContract contract;
        /// <summary>
        /// Created from the contract and kept for as long as this view exists, which holds a
        /// lifetime token on the host contract.
        /// </summary>
        private readonly ContractHandle contractHandle;
        private AddInAdapterContext addInAdapterContext;

        public ContractToHostView(Contracts.IClientHostContract contract, AddInAdapterContext addInAdapterContext)
        {
            this.contract = contract;
            this.addInAdapterContext = addInAdapterContext;
            contractHandle = new ContractHandle(contract);
        }

        #region LIBRARY METHODS

        #region UI

        public override bool? ShowDialog(Guid instanceId, INativeHandleContract control, string title)
        {
            return contract.ShowDialog(control, title);
        }

        public override void CloseDialog(Guid instanceId, bool? result)
        {
            contract.CloseDialog(result);
        }

        public override MessageBoxResult ShowMessageBox(Guid instanceId, string message, string title, MessageBoxButton options, MessageBoxImage image, MessageBoxResult defaultResult)
        {
            return contract.ShowMessageBox(message, title, options, image, defaultResult);
        }

        #endregion UI

        #region UI - Menus

        /// <summary>
        /// Adds or updates an item keyed by tag within the chosen tree. An existing item only has
        /// its title and flags replaced and stays where it is, even if category differs. A new item
        /// goes to the top level when category is null, otherwise under the item whose tag equals
        /// category. For example, a non-contextual call with category "File" and tag "Open" puts
        /// Open under File, and throws if File was not added first. The host sees nothing until
        /// UpdateMenu.
        /// </summary>
        public override void AddMenuItem(Guid instanceId, string category, string tag, string menuItem, bool separator, bool enabled, bool contextual, bool isCheckable, bool isChecked)
        {
            // The lookup uses the same tree that a new item will later be added to, so one tag may
            // exist once in each tree.
            var target = contextual ? addInAdapterContext.FindContextMenuItemByTag(tag) : addInAdapterContext.FindMenuItemByTag(tag);
            var menuAlreadyExist = true;

            if (target == null)
            {
                menuAlreadyExist = false;
                target = new Contracts.Data.MenuItem
                {
                    UserObject = tag
                };
            }

            target.Title = menuItem;
            target.IsSeparator = separator;
            target.IsEnabled = enabled;
            target.IsCheckable = isCheckable;
            target.IsChecked = isChecked;
            // Also runs for existing items, whose tag is unchanged because they were found by this
            // same tag.
            target.UserObject = tag;

            // Comes after the property updates so an existing item is refreshed but never inserted
            // a second time.
            if (menuAlreadyExist) return;

            if (category == null)
            {
                if (contextual)
                    addInAdapterContext.ContextMenuItems.Add(target);
                else
                    addInAdapterContext.MenuItems.Add(target);
            }
            else
            {
                if (contextual)
                {
                    var master = addInAdapterContext.FindContextMenuItemByTag(category);
                    if (master == null)
                        throw new Exception("Provided category does not refer to an existing menu item: " + category);

                    master.AddSubMenuItem(target);
                }
                else
                {
                    var master = addInAdapterContext.FindMenuItemByTag(category);
                    if (master == null)
                        throw new Exception("Provided category does not refer to an existing menu item: " + category);

                    master.AddSubMenuItem(target);
                }
            }
        }

        /// <summary>
        /// The menuItem argument is matched against tags, not titles. The item is detached from its
        /// parent when it has one, otherwise from the top-level list of the chosen tree.
        /// </summary>
        public override void RemoveMenuItem(Guid instanceId, string menuItem, bool contextual)
        {
            if (contextual)
            {
                var item = addInAdapterContext.FindContextMenuItemByTag(menuItem);
                if (item.ParentMenuItem != null)
                    item.ParentMenuItem.RemoveSubMenuItem(item);
                else
                    addInAdapterContext.ContextMenuItems.Remove(item);
            }
            else
            {
                var item = addInAdapterContext.FindMenuItemByTag(menuItem);
                if (item.ParentMenuItem != null)
                    item.ParentMenuItem.RemoveSubMenuItem(item);
                else
                    addInAdapterContext.MenuItems.Remove(item);
            }
        }

        /// <summary>
        /// Both lists are signalled together, since this view's call does not say which tree
        /// changed.
        /// </summary>
        public override void UpdateMenu(Guid instanceId)
        {
            contract.NotifyMenuItemsChanged();
            contract.NotifyContextMenuItemsChanged();
        }

        public override void ShowContextMenu(Guid instanceId)
        {
            contract.ShowContextMenu();
        }

        #endregion UI - Menus

        #region Events

        public override void GotFocus(Guid instanceId)
        {
            contract.GotFocus();
        }

        #endregion Events

        #region Other

        public override void ShowModelessControl(Guid instanceId, INativeHandleContract control, string title, bool resizeable, int defaultWidth, int defaultHeight)
        {
            contract.ShowModelessControl(control, title, resizeable, defaultWidth, defaultHeight);
        }

        public override void CloseModelessControl(Guid instanceId, INativeHandleContract control)
        {
            contract.CloseModelessControl(control);
        }

        #endregion Other


        #region PERSISTENCE

        public override string LoadProperty(Guid instanceId, string property)
        {
            return contract.LoadProperty(property);
        }

        public override void SaveProperty(Guid instanceId, string property, string value)
        {
            contract.SaveProperty(property, value);
        }

        #endregion PERSISTENCE

        #region REMOTE DEBUG

        /// <summary>
        /// Copies the message, time stamp and type into the contract's event args. The type is
        /// converted by numeric value between the two enums, so both must keep matching values. The
        /// fourth argument is null and the extra data is an empty dictionary.
        /// </summary>
        public override void FireLogMessage(Guid instanceId, AddInViews.LogMessageEventArgs e)
        {
            var parameters = new Contracts.Data.LogMessageEventArgs(e.Message, (Contracts.Data.LogMessageType)e.Type, null, e.TimeStamp, 
                new System.Collections.Generic.Dictionary<string,object>()); 

            contract.FireLogMessage(parameters);
        }
        #endregion REMOTE DEBUG

        #endregion
    }
}
