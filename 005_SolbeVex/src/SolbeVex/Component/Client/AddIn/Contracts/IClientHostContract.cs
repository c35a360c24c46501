using System;
using System.Linq;
using System.AddIn.Contract;
using SolbeVex.Component.Client.AddIn.Contracts.Data;
using System.Windows;

namespace SolbeVex.Component.Client.AddIn.Contracts
{
    /// <summary>
    /// The host side of the pipeline, passed to the add-in in Initialize so the add-in can call
    /// back into the host.
    /// </summary>
    public interface IClientHostContract : IContract
    {
		/// <summary>
		/// Show control as a dialog
		/// </summary>
		Boolean? ShowDialog(INativeHandleContract control, String title);

		/// <summary>
		/// Close the currently displayed dialog.
		/// </summary>
		/// <param name="result"></param>
		void CloseDialog(Boolean? result);

		/// <summary>
		/// Will be added to the list of tabs.
		/// </summary>
		/// <param name="control"></param>
		void ShowModelessControl(INativeHandleContract control, String title, Boolean resizeable, Int32 defaultWidth, Int32 defaultHeight);

		/// <summary>
		/// Will be removed from the list of tabs.
		/// </summary>
		/// <param name="control"></param>
		void CloseModelessControl(INativeHandleContract control);

		/// <summary>
		/// Tells the host to read IClientAddInContract.MenuItems again after the add-in changes
		/// them.
		/// </summary>
		void NotifyMenuItemsChanged();

		/// <summary>
		/// Tells the host to read IClientAddInContract.ContextMenuItems again after the add-in
		/// changes them.
		/// </summary>
		void NotifyContextMenuItemsChanged();

		/// <summary>
		/// Will be called when a component gets focus.
		/// </summary>
		void GotFocus();

		/// <summary>
		/// Causes the host to display the context menu.
		/// </summary>
		void ShowContextMenu();

		/// <summary>
		/// Shows a message box.
		/// </summary>
		/// <param name="message"></param>
		/// <param name="title"></param>
		/// <param name="options"></param>
		/// <param name="image"></param>
		/// <param name="defaultResult"></param>
		/// <returns></returns>
		MessageBoxResult ShowMessageBox(String message, String title, MessageBoxButton options, MessageBoxImage image, MessageBoxResult defaultResult);

		/// <summary>
		/// Reads a value previously stored with SaveProperty under the same property name.
		/// </summary>
		String LoadProperty(String property);

		/// <summary>
		/// Stores a string value under a name so it can later be read back with LoadProperty.
		/// </summary>
		void SaveProperty(String property, String value);

		#region Logging

		/// <summary>
		/// Sends a log message to the host.
		/// </summary>
		/// <param name="eventArgs"></param>
		void FireLogMessage(LogMessageEventArgs eventArgs);
		#endregion
	}
}
