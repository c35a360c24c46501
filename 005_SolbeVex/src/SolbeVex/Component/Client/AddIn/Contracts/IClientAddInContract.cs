using System;
using System.Collections.Generic;
using System.Linq;
using System.AddIn.Pipeline;
using System.AddIn.Contract;
using SolbeVex.Component.Client.AddIn.Contracts.Data;
using System.Windows;

namespace SolbeVex.Component.Client.AddIn.Contracts
{
	/// <summary>
	/// Represents the basics of interacting with an AddIn via the remoting interface.
	/// </summary>
	[AddInContract]
	public interface IClientAddInContract : IContract
	{
		/// <summary>
		/// Initializes the AddIn with the provided settings.
		/// </summary>
		/// <param name="addInSettings">The add in settings.</param>
		/// <param name="clientHostContract">The host contract.</param>
		void Initialize(AddInSettings addInSettings, IClientHostContract clientHostContract);

		/// <summary>
		/// Disposes this instance.
		/// </summary>
		void Dispose();

		/// <summary>
		/// Gets the name of the current AddIn.
		/// </summary>
		string Name
		{
			// Name identifies the add-in, while DisplayName is the text intended for the user
			// interface.
			get;
		}

		/// <summary>
		/// Gets the display name of the AddIn
		/// </summary>
		string DisplayName
		{
			get;
		}

		/// <summary>
		/// Gets the preferred tab index.
		/// </summary>
		int PreferredTabIndex
		{
			// A preference only; the host decides the final tab position.
			get;
		}

		/// <summary>
		/// Exposed to the host alongside the other descriptive properties; this contract gives no
		/// further rule for its use.
		/// </summary>
		Boolean IsLegacy
		{
			get;
		}
		/// <summary>
		/// Gets the instance id of the current AddIn.
		/// </summary>
		Guid InstanceId
		{
			get;
		}

		/// <summary>
		/// Gets the version.
		/// </summary>
		Version Version { get; }

		/// <summary>
		/// Reported together with Version so the host can describe the add-in build.
		/// </summary>
		DateTime BuildDate { get; }

		/// <summary>
		/// Gets the minimum required version of the host application.
		/// </summary>
		Version HostMinimumRequiredVersion { get; }

		/// <summary>
		/// Gets a list of the menu items to be displayed under a top level menu in the host application.
		/// </summary>
		IList<MenuItem> MenuItems { get; }

		/// <summary>
		/// Gets a list of the menu items to be displayed in the host applications context menu.
		/// </summary>
		IList<MenuItem> ContextMenuItems { get; }

		/// <summary>
		/// Gets the native handle of the root control provided by the AddIn.
		/// </summary>
		INativeHandleContract ComponentControl { get; }

		/// <summary>
		/// Will be called when the focus is removed from the plugin.
		/// </summary>
		void LostFocus();

		/// <summary>
		/// Will be called when the modeless control is closed by the host.
		/// </summary>
		/// <param name="modelessControl"></param>
		void CloseModelessControl(INativeHandleContract modelessControl);

		/// <summary>
		/// Will be called when a menu item is clicked.
		/// </summary>
		/// <param name="menuItemId"></param>
		void ClickMenuItem(Guid menuItemId);

		/// <summary>
		/// Will be called when a checkable menu items check state changes.
		/// </summary>
		/// <param name="menuItemId"></param>
		/// <param name="isChecked"></param>
		void CheckMenuItem(Guid menuItemId, Boolean isChecked);
	}
}
