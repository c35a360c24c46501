/*
 * A menu entry that forms a tree: each item keeps its children in a dictionary keyed by their ids
 * and points back to its parent. The parent link lets an item sit under only one parent at a time.
 * Items start enabled and checkable, with a new Guid unless an id is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeVex.Component.Client.AddIn.AddInViews.V1200
{
    /// <summary>
    /// A V1200 plug-in's menu entry; the adapters copy it, by id, into the contract's menu item.
    /// </summary>
    [Serializable]
    public class MenuItem
    {
        private readonly Dictionary<Guid, MenuItem> subMenuItems = new Dictionary<Guid, MenuItem>();

        public MenuItem()
            : this(Guid.NewGuid())
        {
        }

        public MenuItem(Guid menuItemId)
        {
            MenuItemId = menuItemId;
            IsEnabled = true;
            IsCheckable = true;
        }

        public Guid MenuItemId { get; private set; }
        public string Title { get; set; }
        public bool IsSeparator { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsCheckable { get; set; }
        public bool IsChecked { get; set; }
        public MenuItem ParentMenuItem { get; private set; }

        public MenuItem[] SubMenuItems
        {
            // Builds a new array on each read, so changing the returned array leaves the children
            // as they are.
            get { return subMenuItems.Values.ToArray(); }
        }

        public void AddSubMenuItem(MenuItem menuItem)
        {
            // An item that already has a parent is refused; remove it from that parent first.
            if (menuItem.ParentMenuItem != null)
                throw new InvalidOperationException("Menu Item being added already has been added to another MenuItem hierarchy.");
            menuItem.ParentMenuItem = this;
            subMenuItems.Add(menuItem.MenuItemId, menuItem);
        }

        public void RemoveSubMenuItem(MenuItem menuItem)
        {
            // The parent link is cleared only if the id was found among this item's children, so
            // an item under another parent keeps its parent.
            if (subMenuItems.Remove(menuItem.MenuItemId))
                menuItem.ParentMenuItem = null;
        }
    }
}
