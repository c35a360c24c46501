using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Web;
using SolbeVex.Component.Server.AddIn.AddInViews.V2000;
using SolbeVex.Component.Server.AddIn.AddInViews.V2000.Data;
using SolbeVex.Common;
using Action = System.Action;
using StationInfo = SolbeVex.Component.Server.AddIn.AddInViews.V2000.Data.StationInfo;

namespace SolbeVex.Server.AddInBase
{
	public class ServerAddIn : ServerAddInBase
	{
		protected readonly DateTime BUILD_DATE;
		protected readonly int      PROCESS_ID;

		private string distBasePath;

		public ServerAddIn()
		{
			// GetCallingAssembly is resolved inside this constructor, so the calling assembly is
			// taken from the constructor's caller.
			BUILD_DATE = Utilities.GetBuildDate(System.Reflection.Assembly.GetCallingAssembly().GetName().Version);
			PROCESS_ID = Process.GetCurrentProcess().Id;
		}

		public sealed override  void Initialize(ServerHostView serverView, Guid id, Uri packageSource)
		{
			if (serverView == null)
			{
				throw new ArgumentNullException("serverView");
			}
			if (packageSource == null)
			{
				throw new ArgumentNullException("packageSource");
			}
			this.ServerHostView = serverView;
			this.InstanceId = id;
			string packageSourceString = packageSource.ToString();
			this.distBasePath = packageSourceString.Substring(0, packageSourceString.LastIndexOf('/') + 1);
			string serverFileName = packageSource.Segments[packageSource.Segments.Length - 1];
			// Needs distBasePath from the line above, so these two steps must stay in this order.
			this.ClientPackageSource = this.GetDistResource(this.GetClientFileName(serverFileName));
			this.ClientAddIns = new ObservableCollection<ClientAddInInfo>();
			// The handler is attached before Initialize() runs, so client add-ins added by derived
			// classes during initialization raise the added event.
			this.ClientAddIns.CollectionChanged += OnClientAddInsCollectionChanged;
			this.Initialize();
		}

		/// <summary>
		///     Unique identifier that distinguishes the instance of the AddIn from another.
		/// </summary>
		/// <remarks>
		///     This value is supplied by the ServerContext and is guaranteed to be a unique value by means of a System.Guid.
		/// </remarks>
		public override Guid InstanceId { get; protected set; }

		/// <summary>
		///     Boolean value that must be set by all addIns based on ServerAddInBase, indicating
		///     whether this AddIn supplies mount state or not.
		///     By default, the value is false.
		/// </summary>
		public override bool IsSupplierOfMountsState { get; protected set; }

		/// <summary>
		///     Describes the host that is currently hosting this instance of the ServerAddIn.
		///     This is suppled by the AddIn Framework.
		/// </summary>
		public ServerHostView ServerHostView { get; set; }

		/// <summary>
		///     Gets the Uri of the zip package that contains all of the client side
		///     components for this AddIn. This Uri points to an HTTP endpoint that
		///     responds with a buffered packaged (does not support a range request).
		/// </summary>
		public Uri ClientPackageSource { get; protected set; }

		#region Methods

		public override void Start()
		{
		}

		public override void Stop()
		{
		}

		public virtual void Initialize()
		{
		}

		#endregion Methods
		/// <summary>
		///     Gets an Observable Collection of ClientAddInInfos. Modify this collection while initializing the ServerAddIn to supply various
		///     client-side components that will be used on the client system.
		/// </summary>
		public ObservableCollection<ClientAddInInfo> ClientAddIns { get; protected set; }

		public Uri GetDistResource(string filePath)
		{
			return new Uri(this.distBasePath + filePath);
		}

		protected void ClearClientAddIns()
		{
			// Removes items one at a time from the end so each removal raises its own removed
			// event, unlike Clear(), whose Reset notification carries no OldItems.
			for (var i = this.ClientAddIns.Count - 1; i >= 0; i--)
				this.ClientAddIns.Remove(this.ClientAddIns[i]);
		}

		public override string[] GetLogFiles(DateTime start, DateTime end)
		{
			return new string[] {};
		}

		private string GetClientFileName(string serverFileName)
		{
			int lastIndex = serverFileName.IndexOf(".", StringComparison.Ordinal);
			// Inserts "UI" before the first dot, not the last, so "Radio.Srv.zip" becomes
			// "RadioUI.Srv.zip". A name with no dot makes IndexOf return -1 and Substring throw.
			return serverFileName.Substring(0, lastIndex) + "UI" + serverFileName.Substring(lastIndex);
		}

		private void OnClientAddInsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Removals are reported before additions, so a Replace change raises the removed event
			// for the old item first.
			CheckChangeList(e.OldItems, this.RaiseClientAddInRemoved);
			CheckChangeList(e.NewItems, this.RaiseClientAddInAdded);
		}

		private static void CheckChangeList(System.Collections.IEnumerable list, Action<ClientAddInInfoEventArgs> action)
		{
			if (list == null)
				return;

			foreach (ClientAddInInfo change in list)
			{
				action.Invoke(new ClientAddInInfoEventArgs(change));
			}
		}
	}
}
