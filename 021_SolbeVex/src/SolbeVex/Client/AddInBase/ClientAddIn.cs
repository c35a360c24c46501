using System;
using System.AddIn;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using SolbeVex.Common.Wcf.Settings;
using SolbeVex.Component.Client.AddIn.AddInViews.V1300;
using SolbeVex.Component.Client.AddIn.AddInViews.V1300.Data;
using SolbeVex.Client.AddInBase.Legacy;

namespace SolbeVex.Client.AddInBase
{
    /// <summary>
    ///    Represents a ClientAddIn (UI)
    /// </summary>
	public abstract class ClientAddIn : ClientAddInBase
	{
		/// <summary>
		///    Gets a value indicating whether the user is running the StationManager as an admin.
		/// </summary>
		/// <value>
		///    <c>true</c> if this instance is admin; otherwise, <c>false</c>.
		/// </value>
		public bool IsAdmin { get; private set; }

		private string name;
		/// <summary>
		///    Gets the WCF client settings.
		/// </summary>
		/// <value>
		///    The WCF client settings.
		/// </value>
		protected WcfClientSettings WcfClientSettings { get; private set; }
        /// <summary>
        /// Gets or sets the ui dispatcher.
        /// </summary>
        /// <value>
        /// The ui dispatcher.
        /// </value>
		public Dispatcher UIDispatcher { get; private set; }
       

		private FrameworkElement componentControl;

		/// <summary>
		///    Initializes this instance. Use it for initializing peoperties etc..
		/// </summary>
        protected abstract void Initialize();
        /// <summary>
        ///    Initializes this instance from the specified hostview.
        /// </summary>
        /// <param name="addInSettings">The add in settings.</param>
        /// <param name="hostView">The hostview.</param>
        public sealed override void Initialize(AddInSettings addInSettings, ClientHostView hostView)
        {
            // The host view is stored before the derived Initialize runs, so that override can
            // already use HostView.
            HostView = hostView;

            // All settings are copied from addInSettings before the derived Initialize is called.
            // A derived class may therefore read IsAdmin and WcfClientSettings in its own setup.
            IsAdmin = addInSettings.IsAdmin;
            WcfClientSettings = new WcfClientSettings
            {
                Domain = addInSettings.Domain,
                Host = addInSettings.Host,
                InstanceId = addInSettings.InstanceId,
                Password = addInSettings.EncryptedPassword,
                UserName = addInSettings.UserName,
            };
            // This must stay last, because it calls the abstract parameterless overload that
            // derived classes implement.
            this.Initialize();
        }

		/// <summary>
		///    Disposes the control.
		/// </summary>
		public override void Dispose()
		{
		    // The cached view is dropped first, so a later read of ComponentControl builds a fresh
		    // one through CreateView.
		    this.componentControl = null;
            this.ShutDownAddIn();
		}

		/// <summary>
		///    Gets the instance id. Use it for communication with your WCF module id needed.
		/// </summary>
		/// <value>
		///    The instance id.
		/// </value>
		public override Guid InstanceId
		{
		    // This is only valid after Initialize. Before that, WcfClientSettings is null and
		    // reading this property throws.
		    get { return WcfClientSettings.InstanceId; }
		}

        /// <summary>
        /// Gets name. Is always set from the AddInAttribute
        /// </summary>
        /// <value>
        /// The name attribute.
        /// </value>
		public override string Name
		{
		    get
		    {
		        return name;
		    }
		    protected set
		    {
		        name = value;
                // DisplayName is derived only if the developer has not set one. An explicit
                // DisplayName is never overwritten.
                if (this.DisplayName == null)
                {
                    DisplayName = name + " " + Version;
                }
            }
		}

        /// <summary>
        /// Gets display name. Is set by the AddIn developer
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
		public override string DisplayName { get; protected set; }

		/// <summary>
		///    Gets or sets the host view.
		/// </summary>
		/// <value>
		///    The host view.
		/// </value>
		protected ClientHostView HostView { get; private set; }

        /// <summary>
        ///    Creates the view. Called when the host requires the view
        /// </summary>
        /// <returns></returns>
		protected abstract FrameworkElement CreateView();

		/// <summary>
		///    Gets the control. Do not override.
		/// </summary>
		/// <param name="frameworkHostView">The framework host view.</param>
		/// <returns></returns>
		public sealed override FrameworkElement ComponentControl
		{
			// The view is created once, on the first read, and reused afterwards. It is created
			// again only after Dispose clears the cache.
			get { return componentControl ?? (componentControl = BaseCreateView()); }
		}

		/// <summary>
		///    Closes the dialog. Never called.
		/// </summary>
		/// <returns></returns>
		public override void CloseModelessControl(FrameworkElement modelessControl)
		{
			return;
		}

		/// <summary>
		/// Gets the preferred tab index. -1 by default
		/// </summary>
		/// <value>
		/// The preferred tab index.
		/// </value>
		public override int PreferredTabIndex
		{
            get;
            protected set;
		}


        /// <summary>
        /// Gets the host minimum required version. 4.0.0 by default
        /// </summary>
        /// <value>
        /// The host minimum required version.
        /// </value>
		public override Version HostMinimumRequiredVersion
		{
			get;
            protected set;
		}

		/// <summary>
		///    Clicks the menu item. Never called
		/// </summary>
		/// <param name="menuItem">The menu item.</param>
		/// <returns></returns>
		[Obsolete]
		public override void ClickMenuItem(Guid menuItemId)
		{
		}

		/// <summary>
		///    Checks the menu item. Never called
		/// </summary>
		/// <param name="menuItem">The menu item.</param>
		/// <param name="isChecked">if set to <c>true</c> [is checked].</param>
		/// <returns></returns>
		[Obsolete]
		public override void CheckMenuItem(Guid menuItemId, bool isChecked)
		{
		}


		// Lost focus. Never called.
		[Obsolete]
		public override void LostFocus()
		{
		}

        [Obsolete]
        public override IList<MenuItem> MenuItems { get; protected set; }

        [Obsolete]
        public override IList<MenuItem> ContextMenuItems { get; protected set; }

        public override Version Version
        {
            get; 
            protected set;

        }

        /// <summary>
        /// The version comes from the first AddInAttribute on the concrete type, including
        /// inherited attributes. It is null when the type has no such attribute.
        /// </summary>
        private Version GetVersion()
        {
            var attributes = this.GetType().GetCustomAttributes(typeof(AddInAttribute), true);
            if (attributes.Length > 0)
            {
                AddInAttribute aia = (AddInAttribute)attributes[0];

                // new Version throws if the attribute's version string cannot be parsed.
                return aia.Version == null ? null : new Version(aia.Version);
            }

            return null;
        }

        public override DateTime BuildDate
        {
            get; 
            protected set;
        }

        /// <summary>
        /// The Build part counts days from 1 January 2000, and the Revision part counts two-second
        /// steps from midnight. For example, Build 5000 and Revision 21600 give 9 September 2013,
        /// 12:00:00.
        /// </summary>
        private static DateTime GetBuildDate(Version version)
        {
            var buildDate = new DateTime(2000, 1, 1);
            buildDate = buildDate.AddDays(version.Build);
            buildDate = buildDate.AddSeconds(version.Revision * 2);
            // One hour is added when daylight saving time is in effect now, at the time this runs,
            // not at the build date.
            if (TimeZone.IsDaylightSavingTime(DateTime.Now, TimeZone.CurrentTimeZone.GetDaylightChanges(DateTime.Now.Year)))
            {
                buildDate = buildDate.AddHours(1);
            }
            return buildDate;
        }

        public override bool IsLegacy
        {
            get;
            protected set;
        }

        protected ClientAddIn()
        {
            // Version has to be set before any derived code assigns Name, because the Name setter
            // builds DisplayName from it.
            Version = this.GetVersion();
            // These defaults are set in the base constructor, so a derived constructor can
            // override them afterwards.
            this.PreferredTabIndex = -1;
            this.IsLegacy = false;
            HostMinimumRequiredVersion = new Version(4, 0, 0);
            // The build date is read from the assembly version, not from the AddInAttribute
            // version.
            BuildDate = GetBuildDate(GetType().Assembly.GetName().Version);

            // The menu lists start empty rather than null, so readers can enumerate them without a
            // null check.
            this.MenuItems = new List<MenuItem>();
            this.ContextMenuItems = new List<MenuItem>();
        }

        /// <summary>
        /// Starts up addin. This could be used when logging in
        /// </summary>
        public virtual void StartUpAddin()
        {
        }

        /// <summary>
        /// Shuts addin down. This could be used when logging of
        /// </summary>
        public virtual void ShutDownAddIn()
        {
        }

        /// <summary>
        /// Shows a message box
        /// </summary>
        public void ShowMessageBox()
        {
        }

        /// <summary>
        /// Bases the create views.
        /// </summary>
        /// <returns></returns>
        private FrameworkElement BaseCreateView()
        {
            // The dispatcher is captured on whichever thread first reads ComponentControl. A
            // derived class should read UIDispatcher only after the view exists, because it is
            // null until then.
            this.UIDispatcher = Dispatcher.CurrentDispatcher;
            return CreateView();
        }
	}
}
