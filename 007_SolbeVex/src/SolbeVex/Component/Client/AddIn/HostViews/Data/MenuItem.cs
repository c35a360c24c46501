/*
 * A serializable menu node that holds display state (title, separator, enabled, checkable,
 * checked, a user object) and a tree of child nodes keyed by Guid. Every property setter and every
 * tree change raises PropertyChanged through DispatchPropertyChanged, so bound views can refresh.
 * AddSubMenuItem links a child to this item and throws for a child that already has a parent.
 * RemoveSubMenuItem unlinks a child, searching downward when it is not a direct child. Event
 * subscriptions use lock-free compare-and-swap loops, and OnClicked invokes the click subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Threading;

namespace SolbeVex.Component.Client.AddIn.HostViews.Data
{
    [Serializable]
    public class MenuItem : INotifyPropertyChanged
    {
        #region Fields
        private string title;

        private bool isSeparator = false;

        private bool isChecked = false;

        /// <summary>
        /// Marked NonSerialized, so the object stored here is not written with the item, and a
        /// deserialized item holds null.
        /// </summary>
        [NonSerialized]
        private object userObject = null;

        [NonSerialized]
        private EventHandler clicked;

        /// <summary>
        /// The handler fields are not serialized either, so a deserialized item starts with no
        /// subscribers.
        /// </summary>
        [NonSerialized]
        private PropertyChangedEventHandler propertyChanged;

        /// <summary>
        /// Keyed by MenuItemId, so a given Guid appears at most once among the direct children.
        /// </summary>
        private readonly Dictionary<Guid, MenuItem> subMenuItems = new Dictionary<Guid, MenuItem>();

        /// <summary>
        /// With these defaults a new item is enabled, checkable, unchecked and not a separator.
        /// </summary>
        private bool isEnabled = true;

        private bool isCheckable = true;
        #endregion //Fields

        #region Events
        public event EventHandler Clicked
        {
            add
            {
                EventHandler original;
                EventHandler fromValue;

                // The loop takes a snapshot of the handler list and builds a new combined
                // delegate. CompareExchange stores it only if the field still equals the snapshot.
                // If another thread changed the field first, the returned value differs and the
                // loop retries with the fresh list.
                do
                {
                    original = clicked;
                    var comparand = original;

                    EventHandler newValue = (EventHandler)Delegate.Combine(original, value);
                    fromValue = Interlocked.CompareExchange(ref clicked, newValue, comparand);
                }
                while (fromValue != original);
            }

            remove
            {
                EventHandler original;
                EventHandler fromValue;

                do
                {
                    original = clicked;
                    var comparand = original;

                    // If value is not subscribed, Delegate.Remove returns the list unchanged, and
                    // the exchange writes back the same value.
                    EventHandler newValue = (EventHandler)Delegate.Remove(original, value);
                    fromValue = Interlocked.CompareExchange(ref clicked, newValue, comparand);
                }
                while (fromValue != original);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler original;
                PropertyChangedEventHandler fromValue;

                do
                {
                    original = propertyChanged;
                    var comparand = original;

                    PropertyChangedEventHandler newValue = (PropertyChangedEventHandler)Delegate.Combine(original, value);
                    fromValue = Interlocked.CompareExchange(ref propertyChanged, newValue, comparand);
                }
                while (fromValue != original);
            }

            remove
            {
                PropertyChangedEventHandler original;
                PropertyChangedEventHandler fromValue;

                do
                {
                    original = propertyChanged;
                    var comparand = original;

                    PropertyChangedEventHandler newValue = (PropertyChangedEventHandler)Delegate.Remove(original, value);
                    fromValue = Interlocked.CompareExchange(ref propertyChanged, newValue, comparand);
                }
                while (fromValue != original);
            }
        }
        #endregion //Events

        #region Ctor
        /// <summary>
        /// A fresh Guid per item gives distinct items distinct keys in a parent's dictionary.
        /// </summary>
        public MenuItem()
            : this(Guid.NewGuid())
        { }

        /// <summary>
        /// An item built with an id already present below a parent counts as contained, so
        /// AddSubMenuItem skips it without error.
        /// </summary>
        public MenuItem(Guid menuItemId)
        {
            this.ParentMenuItem = null;
            this.MenuItemId = menuItemId;
        }
        #endregion //Ctor

        #region Properties
        public Guid MenuItemId
        {
            get;
            // The parent changes only through AddSubMenuItem, RemoveSubMenuItem or ClearMenuItems
            // on the parent.
            private set;
        }

        public MenuItem ParentMenuItem
        {
            get;
            private set;
        }

        public MenuItem[] SubMenuItems
        {
            get
            {
                // Returns a new array on each call, so changing the array does not change the
                // tree, and the order follows dictionary enumeration.
                return this.subMenuItems.Values.ToArray();
            }
        }

        public String Title
        {
            get
            {
                return title;
            }
            set
            {
                title = value;
                // Setters raise the event on every assignment, even when the value is unchanged.
                DispatchPropertyChanged("Title");
            }
        }

        public bool IsSeparator
        {
            get
            {
                return isSeparator;
            }

            set
            {
                this.isSeparator = value;
                DispatchPropertyChanged("IsSeparator");
            }
        }

        public bool IsEnabled
        {
            get
            {
                return isEnabled;
            }

            set
            {
                isEnabled = value;
                DispatchPropertyChanged("IsEnabled");
            }
        }

        public bool IsCheckable
        {
            get
            {
                return isCheckable;
            }

            set
            {
                isCheckable = value;
                DispatchPropertyChanged("IsCheckable");
            }
        }

        public bool IsChecked
        {
            get
            {
                return isChecked;
            }

            set
            {
                isChecked = value;
                DispatchPropertyChanged("IsChecked");
            }
        }

        public object UserObject
        {
            get
            {
                return userObject;
            }
            set
            {
                userObject = value;
                DispatchPropertyChanged("UserObject");
            }
        }
        #endregion //Properties

        #region Methods
        /// <summary>
        /// Matches by MenuItemId, not by reference. For example, if A holds B and B holds C,
        /// A.ContainsSubMenuItem(C, false) is false and A.ContainsSubMenuItem(C, true) is true.
        /// </summary>
        public Boolean ContainsSubMenuItem(MenuItem menuItem, Boolean checkRecursively)
        {
            if (subMenuItems.ContainsKey(menuItem.MenuItemId))
                return true;

            return checkRecursively ? subMenuItems.Values.Any(subMenuItem => subMenuItem.ContainsSubMenuItem(menuItem, true)) : false;
        }

        public void AddSubMenuItem(MenuItem menuItem)
        {
            if (menuItem == null)
                return;

            // This keeps each item under at most one parent.
            if (menuItem.ParentMenuItem != null)
                throw new InvalidOperationException("Menu Item being added already has been added to another MenuItem hierarchy.");

            // Only this item's descendants are searched, not its ancestors.
            if (this.ContainsSubMenuItem(menuItem, true)) //check in the entire hierarchy if the MenuItem is already there, we do not want to add it again
                return;

            // The parent link is set before the dictionary add, so the child's listeners see the
            // new parent. The duplicate check above keeps Add from throwing on a repeated key.
            menuItem.ParentMenuItem = this;
            this.subMenuItems.Add(menuItem.MenuItemId, menuItem);
            menuItem.DispatchPropertyChanged("ParentMenuItem");
            DispatchPropertyChanged("SubMenuItems");
        }

        public void ClearMenuItems()
        {
            // Each direct child is unlinked so it can be added elsewhere, while deeper descendants
            // keep their own parent links.
            foreach (MenuItem menuItem in this.subMenuItems.Values)
            {
                menuItem.ParentMenuItem = null;
                menuItem.DispatchPropertyChanged("ParentMenuItem");
            }

            this.subMenuItems.Clear();
            DispatchPropertyChanged("SubMenuItems");
        }

        public void RemoveSubMenuItem(MenuItem menuItem)
        {
            // Even without recursion this reaches grandchildren. If A holds B and B holds C,
            // A.RemoveSubMenuItem(C) finds C in B's dictionary through the else branch and B
            // removes it.
            RemoveSubMenuItem(menuItem, false);
        }

        public void RemoveSubMenuItem(MenuItem menuItem, Boolean checkRecursively)
        {
            if (menuItem == null)
                return;

            // An item that has a parent but is not found below this item is left untouched without
            // error.
            if (menuItem.ParentMenuItem == null)
                throw new InvalidOperationException("Menu Item is not part of any MenuItem hierarchy.");

            // If subMenuItems Dictionary Contains the sub-MenuItem, remove it & raise property change. Otherwise, go one level deeper.
            if (this.subMenuItems.ContainsKey(menuItem.MenuItemId))
            {
                menuItem.ParentMenuItem = null;
                this.subMenuItems.Remove(menuItem.MenuItemId);
                menuItem.DispatchPropertyChanged("ParentMenuItem");
                DispatchPropertyChanged("SubMenuItems");
            }
            else
            {
                // The search delegates to the first child whose subtree holds the item. It stops
                // there because that child removes from its own dictionary, not this one, so this
                // enumeration is unaffected.
                foreach (MenuItem subMenuItem in subMenuItems.Values)
                {
                    if (subMenuItem.ContainsSubMenuItem(menuItem, checkRecursively))
                    {
                        subMenuItem.RemoveSubMenuItem(menuItem, checkRecursively);
                        break;
                    }
                }
            }
        }

        public void OnClicked()
        {
            // Copying to a local means an unsubscribe on another thread between the null check and
            // the call cannot make the call fail. Subscribers receive null instead of EventArgs.
            EventHandler handler = clicked;

            if (handler != null)
                handler(this, null);
        }

        /// <summary>
        /// It is also called on child items from within the class, so ParentMenuItem changes are
        /// raised on the child itself.
        /// </summary>
        protected virtual void DispatchPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = propertyChanged;

            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion //Methods
    }
}
