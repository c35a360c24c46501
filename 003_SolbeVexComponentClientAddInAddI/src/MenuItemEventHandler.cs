/*
 * Declares the signature for menu item added and removed notifications.
 */
namespace SolbeVex.Component.Client.AddIn.AddInViews.V1100
{
    public delegate void MenuItemEventHandler(object sender, MenuItem menuItem);
}
