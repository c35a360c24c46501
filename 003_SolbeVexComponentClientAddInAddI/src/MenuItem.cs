/*
 * Models a menu as a tree of MenuItem objects, each identified by a Guid and held by its parent in
 * a dictionary keyed by that Guid. AddSubMenuItem and RemoveSubMenuItem keep each item under at
 * most one parent. They set parentMenuItem, raise PropertyChanged for ParentMenuItem on the child,
 * call the virtual OnMenuItemAdded or OnMenuItemRemoved hook, and then raise SubMenuItems on the
 * parent. Handlers and the user object are NonSerialized, so a serialized copy keeps the tree and
 * its settings but no subscribers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SolbeVex.Component.Client.AddIn.AddInViews.V1100
{
	[Serializable]
	public class MenuItem : INotifyPropertyChanged
	{
		[NonSerialized]
		private EventHandler clicked;
		[NonSerialized]
		private PropertyChangedEventHandler propertyChanged;

		[NonSerialized]
		public MenuItemEventHandler MenuItemAdded;
		[NonSerialized]
		public MenuItemEventHandler MenuItemRemoved;

		private Guid menuItemId;
		private MenuItem parentMenuItem;
		private Dictionary<Guid, MenuItem> subMenuItems = new Dictionary<Guid, MenuItem>();

		private string title;
		private bool isSeparator;
		private bool isEnabled = true;
		private bool isCheckable = true;
		private bool isChecked;
		[NonSerialized]
		private object userObject;

		public MenuItem()
		{
			this.menuItemId = Guid.NewGuid();
		}
		public MenuItem(Guid menuItemId)
		{
			this.menuItemId = menuItemId;
		}

		/// <summary>
		/// Matches by MenuItemId, so a different object carrying the same Guid counts as contained.
		/// With checkRecursively set, the search descends depth first through every child.
		/// </summary>
		public bool ContainsSubMenuItem(MenuItem menuItem, bool checkRecursively)
		{
			if (this.subMenuItems.ContainsKey(menuItem.menuItemId))
				return true;

			if (checkRecursively)
			{
				foreach (MenuItem subMenuItems in this.subMenuItems.Values)
				{
					if (subMenuItems.ContainsSubMenuItem(menuItem, true))
						return true;
				}
			}

			return false;
		}

		public void AddSubMenuItem(MenuItem menuItem)
		{
			if (menuItem == null)
				throw new ArgumentNullException("menuItem");
			// Rejects any item that already has a parent, whichever tree that parent belongs to.
			if (menuItem.parentMenuItem != null)
				throw new InvalidOperationException("Menu Item being added already has been added to another MenuItem hierarchy.");
			// Catches a distinct object whose Guid already appears anywhere below this item,
			// whereas Dictionary.Add would reject a duplicate key only among direct children.
			if (this.ContainsSubMenuItem(menuItem, true))
				throw new InvalidOperationException("Menu Item is already part of the hierarchy.");

			menuItem.parentMenuItem = this;
			this.subMenuItems.Add(menuItem.MenuItemId, menuItem);

			menuItem.OnPropertyChanged("ParentMenuItem");

			this.OnMenuItemAdded(menuItem);

			this.OnPropertyChanged("SubMenuItems");
		}
		public void RemoveSubMenuItem(MenuItem menuItem)
		{
			this.RemoveSubMenuItem(menuItem, false);
		}
		/// <summary>
		/// A direct child is detached here. Otherwise the first child whose ContainsSubMenuItem
		/// test finds the item, searching deeper only when checkRecursively is set, is asked to
		/// remove it through the non-recursive overload. An item with no parent, or one not found
		/// this way, throws InvalidOperationException.
		/// </summary>
		public void RemoveSubMenuItem(MenuItem menuItem, bool checkRecursively)
		{
			if (menuItem == null)
				throw new ArgumentNullException("menuItem");
			if (menuItem.parentMenuItem == null)
				throw new InvalidOperationException("Menu Item is not part of any MenuItem hierarchy.");

			if (this.subMenuItems.ContainsKey(menuItem.MenuItemId))
			{
				menuItem.parentMenuItem = null;
				this.subMenuItems.Remove(menuItem.MenuItemId);

				menuItem.OnPropertyChanged("ParentMenuItem");

				this.OnMenuItemRemoved(menuItem);

				this.OnPropertyChanged("SubMenuItems");
				return;
			}

			foreach (MenuItem subMenuItem in this.subMenuItems.Values)
			{
				if (subMenuItem.ContainsSubMenuItem(menuItem, checkRecursively))
				{
					subMenuItem.RemoveSubMenuItem(menuItem);
					return;
				}
			}

			throw new InvalidOperationException("MenuItem was not found in the sub menu items.");
		}

		public void ClearMenuItems()
		{
			// Copies the values first because RemoveSubMenuItem changes the dictionary, and
			// changing a Dictionary while enumerating it throws. Only direct children are
			// detached, and each keeps its own sub items.
			MenuItem[] subMenuItems = this.subMenuItems.Values.ToArray();
			foreach (MenuItem subMenuItem in subMenuItems)
			{
				this.RemoveSubMenuItem(subMenuItem);
			}
		}

		//
		// Events
		//
		public event EventHandler Clicked
		{
			// Synchronized accessors lock on this instance while a delegate is combined or
			// removed.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { this.clicked += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { this.clicked -= value; }
		}

		public event PropertyChangedEventHandler PropertyChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { this.propertyChanged += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { this.propertyChanged -= value; }
		}

		/// <summary>
		/// Copies the delegate before the null test so that a concurrent unsubscribe cannot null it
		/// between the check and the call. Handlers receive null instead of an EventArgs.
		/// </summary>
		public void OnClicked()
		{
			EventHandler handler = this.clicked;
			if (handler != null)
				handler(this, null);
		}

		
		public Guid MenuItemId { get { return this.menuItemId; } }
		public MenuItem ParentMenuItem { get { return this.parentMenuItem; } }
		/// <summary>
		/// Returns a new array on each call, in dictionary enumeration order, which is not
		/// specified.
		/// </summary>
		public MenuItem[] SubMenuItems { get { return this.subMenuItems.Values.ToArray(); } }

		/// <summary>
		/// These setters raise PropertyChanged on every assignment, even when the value is
		/// unchanged.
		/// </summary>
		public string Title
		{
			get { return this.title; }
			set { this.title = value; this.OnPropertyChanged("Title"); }
		}
		public bool IsSeparator
		{
			get { return this.isSeparator; }
			set { this.isSeparator = value; this.OnPropertyChanged("IsSeparator"); }
		}
		public bool IsEnabled
		{
			get { return this.isEnabled; }
			set { this.isEnabled = value; this.OnPropertyChanged("IsEnabled"); }
		}
		public bool IsCheckable
		{
			get { return this.isCheckable; }
			set { this.isCheckable = value; this.OnPropertyChanged("IsCheckable"); }
		}
		public bool IsChecked
		{
			get { return this.isChecked; }
			set { this.isChecked = value; this.OnPropertyChanged("IsChecked"); }
		}
		public object UserObject
		{
			get { return this.userObject; }
			set { this.userObject = value; this.OnPropertyChanged("UserObject"); }
		}

		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChangedEventHandler handler = this.propertyChanged;
			if (handler != null)
				handler(this, new PropertyChangedEventArgs(propertyName));
		}

		protected virtual void OnMenuItemAdded(MenuItem menuItem) { }
		protected virtual void OnMenuItemRemoved(MenuItem menuItem) { }
	}
}
