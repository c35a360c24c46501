/*
 * Builds menu entries into a tree: each item keeps its children in a dictionary keyed by id, and
 * AddSubMenuItem and RemoveSubMenuItem keep that dictionary and the child's ParentMenuItem link in
 * step, so an item has at most one parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeVex.Component.Client.AddIn.Contracts.Data
{
    /// <summary>
    /// This side's copy of the pipeline's menu item (HostViews.Data.MenuItem is the host's): it
    /// crosses the boundary by value and is rebuilt by the adapters on the other side.
    /// </summary>
    [Serializable]
    public class MenuItem
    {
        private readonly Dictionary<Guid, MenuItem> subMenuItems = new Dictionary<Guid, MenuItem>();

        /// <summary>
        /// Marked NonSerialized, so UserObject is null on a copy rebuilt from serialized data.
        /// </summary>
        [NonSerialized]
        private object userObject;

        public MenuItem()
            : this(Guid.NewGuid())
        { }

        public MenuItem(Guid menuItemId)
        {
            MenuItemId = menuItemId;
            // New items start enabled and checkable but unchecked.
            IsEnabled = true;
            IsCheckable = true;
        }

        public Guid MenuItemId { get; private set; }

        public string Title { get; set; }

        public bool IsSeparator { get; set; }

        public bool IsEnabled { get; set; }

        public bool IsCheckable { get; set; }

        public bool IsChecked { get; set; }

        public object UserObject
        {
            get { return userObject; }
            set { userObject = value; }
        }

        public MenuItem ParentMenuItem { get; private set; }

        public MenuItem[] SubMenuItems
        {
            // Returns a new array on each call, so changing it leaves the children unchanged.
            get { return subMenuItems.Values.ToArray(); }
        }

        public void AddSubMenuItem(MenuItem menuItem)
        {
            // This is checked before the parent test, so re-adding an existing child, or any item
            // with the same id, is a silent no-op rather than an exception.
            if (menuItem == null || subMenuItems.ContainsKey(menuItem.MenuItemId))
                return;
            if (menuItem.ParentMenuItem != null)
                throw new InvalidOperationException("Menu Item being added already has been added to another MenuItem hierarchy.");
            menuItem.ParentMenuItem = this;
            subMenuItems.Add(menuItem.MenuItemId, menuItem);
        }

        public void RemoveSubMenuItem(MenuItem menuItem)
        {
            // The parent link is cleared only when the id was actually present.
            if (menuItem != null && subMenuItems.Remove(menuItem.MenuItemId))
                menuItem.ParentMenuItem = null;
        }
    }
}
