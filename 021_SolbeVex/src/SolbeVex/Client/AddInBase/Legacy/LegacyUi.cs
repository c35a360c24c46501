using System;
using System.AddIn.Contract;
using System.AddIn.Pipeline;
using System.Windows;
using System.Windows.Controls;
using SolbeVex.Component.Client.AddIn.AddInViews;

namespace SolbeVex.Client.AddInBase.Legacy
{
    /// <summary>
    /// Update client panel. This is used if the host does not have the update panel.
    /// </summary>
    public partial class UpdateClientPanel : UserControl
    {
        /// <summary>
        /// This text contains no format placeholder, so the add-in name passed to String.Format
        /// does not appear in the output.
        /// </summary>
        private static readonly string message =
            "You must update the StationManager in order to use this feature." + Environment.NewLine + Environment.NewLine +
            "To update the StationManager, please restart the application and accept any update requests.";

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateClientPanel"/> class.
        /// </summary>
        /// <param name="addInName">Name of the add in.</param>
        public UpdateClientPanel(String addInName)
        {
            // InitializeComponent must run first, because OutputMessage is assigned there from the
            // XAML.
            this.InitializeComponent();
            OutputMessage.Text = String.Format(message, addInName);
        }
    }

    /// <summary>
    ///    Represents an old UIAddIn. This is the VS2010 pipeline contract.
    /// </summary>
    public abstract class LegacyUI : ComponentUIAddInView
    {
        /// <summary>
        /// The name is fixed at construction time. It is used both for GetName and for the update
        /// panel.
        /// </summary>
        private String addInName;
        private Guid instanceId;

        /// <summary>
        /// Initializes a new instance of the <see cref="LegacyUI"/> class.
        /// </summary>
        /// <param name="addInName">Name of the add in.</param>
        protected LegacyUI(String addInName)
        {
            this.addInName = addInName;
        }

        /// <summary>
        ///    Initalizes the specified instanceId
        /// </summary>
        /// <param name="instanceId">The instance id.</param>
        /// <param name="host">The host.</param>
        /// <param name="userName">Name of the user.</param>
        /// <param name="password">The password.</param>
        /// <param name="domain">The domain.</param>
        /// <param name="isAdmin">if set to <c>true</c> [is admin].</param>
        public override void Initialize(Guid instanceId, String host, String userName, String password, String domain, bool isAdmin)
        {
            // Only the instance id is kept. The host, credentials, domain and admin flag are
            // ignored by this legacy view.
            this.instanceId = instanceId;
        }

        /// <summary>
        ///    Gets the instance id.
        /// </summary>
        /// <returns></returns>
        public override Guid GetInstanceId()
        {
            // This returns Guid.Empty until Initialize has been called.
            return this.instanceId;
        }

        /// <summary>
        ///    Gets the control.
        /// </summary>
        /// <param name="frameworkHost">The framework host.</param>
        /// <returns></returns>
        public override INativeHandleContract GetControl(FrameworkAddInView frameworkHost)
        {
            // A new update panel is built on every call, so each caller receives a separate
            // control that has been wrapped for crossing the add-in boundary.
            return FrameworkElementAdapters.ViewToContractAdapter(new UpdateClientPanel(addInName));
        }

        /// <summary>
        ///    Closes the dialog.
        /// </summary>
        /// <returns></returns>
        public override bool CloseDialog()
        {
            // Returning false tells the host that no dialog was closed.
            return false;
        }

        /// <summary>
        ///    Gets the name.
        /// </summary>
        /// <returns></returns>
        public override String GetName()
        {
            return this.addInName;
        }

        /// <summary>
        ///    Clicks the menu item.
        /// </summary>
        /// <param name="menuItem">The menu item.</param>
        /// <returns></returns>
        public override Boolean ClickMenuItem(String menuItem)
        {
            // This view has no menu, so every click is reported as not handled.
            return false;
        }
		
	    /// <summary>
	    /// Checks the menu item.
	    /// </summary>
	    /// <param name="menuItem">The menu item.</param>
	    /// <param name="isChecked">if set to <c>true</c> [is checked].</param>
	    /// <returns></returns>
	    public override bool CheckMenuItem(string menuItem, bool isChecked)
	    {
		    // Checking a menu item is likewise always reported as not handled.
		    return false;
	    }

        /// <summary>
        ///    Disposes the control.
        /// </summary>
        public override void DisposeControl()
        {
        }

        /// <summary>
        ///    Losts the focus.
        /// </summary>
        public override void LostFocus()
        {
        }

        /// <summary>
        ///    Closes the modeless control.
        /// </summary>
        /// <param name="modelessControl">The modeless control.</param>
        public override void CloseModelessControl(INativeHandleContract modelessControl)
        {
        }
    }
}
