/*
 * Wraps a station-manager WCF client for callers that work with station names and passwords.
 * Initialize creates SmStationService, gives it a logger and subscribes to its station events.
 * Connect starts it with settings from wcfSettingsFactory for InstanceId. The station methods
 * build a StationModel, forward it and return the service's bool. Service events are re-raised as
 * Action<StationModel> with the payload unwrapped. Calls need the order constructor, Initialize,
 * Connect. Before Initialize, smStationService is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeVex.Common.WCF.StationManager;

namespace SmConnect.ServiceWrappers
{
	public class SmServiceWrapper : BaseServiceWrapper
	{
		private SmConnect.WcfServices.StationManager.SmStationService smStationService;

		/// <summary>
		/// Lock-free subscribe and unsubscribe. A CompareExchange loop retries whenever another
		/// thread changed the list between read and swap.
		/// </summary>
		public event Action<StationModel> StationAdded
		{
			add
			{
				var oldEvent = stationAdded;
				Action<StationModel> orgEvent;
				do
				{
					orgEvent = oldEvent;
					var newEvent = (Action<StationModel>) Delegate.Combine(orgEvent, value);
					oldEvent = System.Threading.Interlocked.CompareExchange(ref stationAdded, newEvent, orgEvent);
				} while (oldEvent != orgEvent);
			}
			remove
			{
				var oldEvent = stationAdded;
				Action<StationModel> orgEvent;
				do
				{
					orgEvent = oldEvent;
					var newEvent = (Action<StationModel>) Delegate.Remove(orgEvent, value);
					oldEvent = System.Threading.Interlocked.CompareExchange(ref stationAdded, newEvent, orgEvent);
				} while (oldEvent != orgEvent);
			}
		}

		/// <summary>
		/// Same combine-and-swap loop, on stationRemoved.
		/// </summary>
		public event Action<StationModel> StationRemoved
		{
			add
			{
				var oldEvent = stationRemoved;
				Action<StationModel> orgEvent;
				do
				{
					orgEvent = oldEvent;
					var newEvent = (Action<StationModel>) Delegate.Combine(orgEvent, value);
					oldEvent = System.Threading.Interlocked.CompareExchange(ref stationRemoved, newEvent, orgEvent);
				} while (oldEvent != orgEvent);
			}
			remove
			{
				var oldEvent = stationRemoved;
				Action<StationModel> orgEvent;
				do
				{
					orgEvent = oldEvent;
					var newEvent = (Action<StationModel>) Delegate.Remove(orgEvent, value);
					oldEvent = System.Threading.Interlocked.CompareExchange(ref stationRemoved, newEvent, orgEvent);
				} while (oldEvent != orgEvent);
			}
		}

		/// <summary>
		/// Same combine-and-swap loop, on stationModified.
		/// </summary>
		public event Action<StationModel> StationModified
		{
			add
			{
				var oldEvent = stationModified;
				Action<StationModel> orgEvent;
				do
				{
					orgEvent = oldEvent;
					var newEvent = (Action<StationModel>) Delegate.Combine(orgEvent, value);
					oldEvent = System.Threading.Interlocked.CompareExchange(ref stationModified, newEvent, orgEvent);
				} while (oldEvent != orgEvent);
			}
			remove
			{
				var oldEvent = stationModified;
				Action<StationModel> orgEvent;
				do
				{
					orgEvent = oldEvent;
					var newEvent = (Action<StationModel>) Delegate.Remove(orgEvent, value);
					oldEvent = System.Threading.Interlocked.CompareExchange(ref stationModified, newEvent, orgEvent);
				} while (oldEvent != orgEvent);
			}
		}

		/// <summary>
		/// No-op defaults let the handlers below invoke these fields without null checks.
		/// </summary>
		private Action<StationModel> stationAdded = e => { };
		private Action<StationModel> stationRemoved = e => { };
		private Action<StationModel> stationModified = e => { };

		public Version Version { get; private set; }

		public SmServiceWrapper(Version version)
		{
			Version = version;
		}

		/// <summary>
		/// Creates a connection to the Station Manager service and sets up
		/// event handling from the Service.
		/// </summary>
		/// <param name="wcfSettingsFactory"></param>
		/// <param name="instanceId"></param>
		public override void Initialize(WcfSettingsFactory wcfSettingsFactory, Guid instanceId)
		{
			// Runs first; the lines below use Logger from the base, and Connect later uses
			// wcfSettingsFactory and InstanceId.
			base.Initialize(wcfSettingsFactory, instanceId);

			Logger.LogMessage("Connecting Station Manager Client");

			smStationService = new WcfServices.StationManager.SmStationService();
			smStationService.Logger = Logger.GetLogger(smStationService);
			// These subscriptions are what feed StationAdded, StationModified and StationRemoved.
			smStationService.StationAdded += OnServiceStationAdded;
			smStationService.StationModified += OnServiceStationModified;
			smStationService.StationRemoved += OnServiceStationRemoved;
		}

		public void Connect()
		{
			// Passes a null path to StartUp.
			smStationService.StartUp(wcfSettingsFactory.Create(InstanceId), null);
		}

		public bool ValidateStation(string name, string password)
		{
			// Only Name and Password are set; Active stays at its default.
			return smStationService.ValidateStation(new StationModel { Name = name, Password = password });
		}

		/// <summary>
		/// New stations are active unless active is passed as false.
		/// </summary>
		public bool AddStation(string name, string password, bool active = true)
		{
			return
				smStationService.AddStation(new StationModel { Name = name, Password = password, Active = active });
		}

		public bool RemoveStation(string name)
		{
			// Only Name is set, to identify the station to remove.
			return smStationService.RemoveStation(new StationModel { Name = name });
		}

		public bool ModifyStation(string name, string password, bool active)
		{
			var updatedStationModel = new StationModel { Name = name, Password = password, Active = active };
			// A modification is sent as a full model to SaveStation, so the password and the
			// active flag are both replaced.
			return smStationService.SaveStation(updatedStationModel);
		}

		public override void Dispose()
		{
			// This requires Initialize to have run, since smStationService is only created there.
			smStationService.Dispose();
		}

		private void OnServiceStationRemoved(object sender, SolbeVex.Common.Events.EventArgs<StationModel> e)
		{
			// Unwraps the event payload, so subscribers receive the StationModel alone.
			stationRemoved(e.EventData);
		}

		private void OnServiceStationModified(object sender, SolbeVex.Common.Events.EventArgs<StationModel> e)
		{
			stationModified(e.EventData);
		}

		private void OnServiceStationAdded(object sender, SolbeVex.Common.Events.EventArgs<StationModel> e)
		{
			stationAdded(e.EventData);
		}
	}
}
