/*
 * Holds the menu and context menu trees that an add-in builds through its host view, and searches
 * them depth first either by menu item Guid or by tag, the tag being the string form of an item's
 * UserObject. The adapter and the host view share one instance, so items the add-in adds through
 * the view are the same items the host later reads and clicks by Guid.
 */
#region

using System;
using System.Collections.Generic;

#endregion

namespace SolbeVex.Component.Client.AddIn.AddInSideAdapters.V1000
{
    public class AddInAdapterContext
    {
        private List<Contracts.Data.MenuItem> menuItems = new List<Contracts.Data.MenuItem>();
        private List<Contracts.Data.MenuItem> contextMenuItems = new List<Contracts.Data.MenuItem>();

        public List<Contracts.Data.MenuItem> MenuItems
        {
            get
            {
                return menuItems;
            }
        }

        public List<Contracts.Data.MenuItem> ContextMenuItems
        {
            get
            {
                return contextMenuItems;
            }
        }

        /// <summary>
        /// Searches the main menu tree first, then the context menu tree, returning the first
        /// match, or null when neither tree contains the Guid.
        /// </summary>
        public Contracts.Data.MenuItem FindMenuItem(Guid menuItemId)
        {
            foreach (var menuItem in menuItems)
            {
                var found = FindMenuItem(menuItem, menuItemId);
                if (found != null)
                    return found;
            }

            foreach (var contextMenuItem in contextMenuItems)
            {
                var found = FindMenuItem(contextMenuItem, menuItemId);
                if (found != null)
                    return found;
            }

            return null;
        }

        /// <summary>
        /// Only the main menu tree is searched, so a tag that exists only in the context menu
        /// returns null here; this lets the same tag appear once in each tree.
        /// </summary>
        public Contracts.Data.MenuItem FindMenuItemByTag(string tag)
        {
            foreach (var menuItem in menuItems)
            {
                var found = FindMenuItemByTag(menuItem, tag);
                if (found != null)
                    return found;
            }

            return null;
        }

        /// <summary>
        /// Counterpart of FindMenuItemByTag that looks only in the context menu tree.
        /// </summary>
        public Contracts.Data.MenuItem FindContextMenuItemByTag(string tag)
        {
            foreach (var contextMenuItem in contextMenuItems)
            {
                var found = FindMenuItemByTag(contextMenuItem, tag);
                if (found != null)
                    return found;
            }

            return null;
        }

        private Contracts.Data.MenuItem FindMenuItem(Contracts.Data.MenuItem menuItem, Guid menuItemId)
        {
            if (menuItem.MenuItemId == menuItemId)
                return menuItem;

            foreach (var subMenuItem in menuItem.SubMenuItems)
            {
                var found = FindMenuItem(subMenuItem, menuItemId);
                if (found != null)
                    return found;
            }

            return null;
        }

        /// <summary>
        /// A parent is tested before its children, so with "File" holding "Open", looking up "Open"
        /// checks File first and then walks its sub items in order until one matches.
        /// </summary>
        private Contracts.Data.MenuItem FindMenuItemByTag(Contracts.Data.MenuItem menuItem, string category)
        {
            if (menuItem.UserObject.ToString() == category)
                return menuItem;

            foreach (var subMenuItem in menuItem.SubMenuItems)
            {
                var found = FindMenuItemByTag(subMenuItem, category);
                if (found != null)
                    return found;
            }

            return null;
        }
    }
}
