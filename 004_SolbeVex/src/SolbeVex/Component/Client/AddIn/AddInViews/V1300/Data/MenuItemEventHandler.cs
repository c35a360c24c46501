namespace SolbeVex.Component.Client.AddIn.AddInViews.V1300.Data
{
    /// <summary>
    /// Represents a menu item press notification.
    /// </summary>
    public delegate void MenuItemEventHandler(object sender, MenuItem menuItem);
}
