using System;

namespace SolbeVex.Component.Client.AddIn.Contracts.Data
{
	/// <summary>
	/// Delegate for a MenuItem event.
	/// </summary>
	/// <param name="sender" />
	/// <param name="menuItem" />
	public delegate void MenuItemEventHandler(Object sender, MenuItem menuItem);
}
