/*
 * Adapts a duplex service-finder client to the IWcfServiceFinder contract. Outgoing Open, Close
 * and CheckPulse calls go to SafeService, a wrapper built around the base's Service. Incoming
 * AddService and RemoveService callbacks are raised to subscribers as the ServiceAdded and
 * ServiceRemoved events. StartUp registers this instance as the callback object.
 * OnNewChannelCreated then rebuilds SafeService for every new channel, so the outgoing calls need
 * a channel to have been created first or SafeService is still null.
 */
namespace SmConnect.AlredorCommon
{
	#region

	using System;
	using SolbeVex.Common.Wcf.Events;
	using SolbeVex.Common.Wcf.Services.ServiceFinder;

	#endregion

	public class ClientWcfServiceFinder : WcfDuplexClientProxy<IWcfServiceFinder>, IWcfServiceFinder, IWcfServiceFinderCallback
	{
		/// <summary>
		/// Both fields start as no-op delegates, so AddService and RemoveService can invoke them
		/// without a null check. Delegate.Remove only strips the handler passed in, so the private
		/// no-op always stays.
		/// </summary>
		private EventHandler<WcfServiceEventArgs> serviceAdded   = (e, m) => { };
		private EventHandler<WcfServiceEventArgs> serviceRemoved = (e, m) => { };
		private ClientWcfServiceFinderSafe        SafeService;

		public event EventHandler<WcfServiceEventArgs> ServiceAdded
		{
			// Adds without a lock: it combines the handler into a snapshot and publishes it with
			// CompareExchange. If another thread swapped the field in between, the returned value
			// differs from the snapshot and the loop retries on the newer list.
			add
			{
				var oldEvent = serviceAdded;
				EventHandler<WcfServiceEventArgs> orgEvent;
				do
				{
					orgEvent = oldEvent;
					var newEvent = (EventHandler<WcfServiceEventArgs>)Delegate.Combine(orgEvent, value);
					oldEvent = System.Threading.Interlocked.CompareExchange(ref serviceAdded, newEvent, orgEvent);
				} while (oldEvent != orgEvent);
			}
			// Same retry loop as add, using Delegate.Remove on the snapshot.
			remove
			{
				var oldEvent = serviceAdded;
				EventHandler<WcfServiceEventArgs> orgEvent;
				do
				{
					orgEvent = oldEvent;
					var newEvent = (EventHandler<WcfServiceEventArgs>)Delegate.Remove(orgEvent, value);
					oldEvent = System.Threading.Interlocked.CompareExchange(ref serviceAdded, newEvent, orgEvent);
				} while (oldEvent != orgEvent);
			}
		}

		public event EventHandler<WcfServiceEventArgs> ServiceRemoved
		{
			// Same lock-free combine-and-swap loop as ServiceAdded, applied to serviceRemoved.
			add
			{
				var oldEvent = serviceRemoved;
				EventHandler<WcfServiceEventArgs> orgEvent;
				do
				{
					orgEvent = oldEvent;
					var newEvent = (EventHandler<WcfServiceEventArgs>)Delegate.Combine(orgEvent, value);
					oldEvent = System.Threading.Interlocked.CompareExchange(ref serviceRemoved, newEvent, orgEvent);
				} while (oldEvent != orgEvent);
			}
			remove
			{
				var oldEvent = serviceRemoved;
				EventHandler<WcfServiceEventArgs> orgEvent;
				do
				{
					orgEvent = oldEvent;
					var newEvent = (EventHandler<WcfServiceEventArgs>)Delegate.Remove(orgEvent, value);
					oldEvent = System.Threading.Interlocked.CompareExchange(ref serviceRemoved, newEvent, orgEvent);
				} while (oldEvent != orgEvent);
			}
		}

		public override void StartUp(WcfClientSettings settings, string path)
		{
			// Passing this as the callback means the server's AddService and RemoveService calls
			// arrive on this object.
			StartService<IWcfServiceFinderCallback>(settings, path, this);
		}

		public void Open()
		{
			SafeService.Open();
		}

		public void Close()
		{
			SafeService.Close();
		}

		public void CheckPulse()
		{
			SafeService.CheckPulse();
		}

		public void AddService(string type, string path)
		{
			// Handlers run synchronously on whatever thread delivers the callback.
			serviceAdded(this, new WcfServiceEventArgs(type, path));
		}

		public void RemoveService(string type, string path)
		{
			serviceRemoved(this, new WcfServiceEventArgs(type, path));
		}

		protected override void OnNewChannelCreated(object sender, EventArgs e)
		{
			base.OnNewChannelCreated(sender, e);
			// A fresh wrapper per channel keeps SafeService bound to the current Service rather
			// than to a replaced one.
			SafeService        = new ClientWcfServiceFinderSafe(Service);
			SafeService.Logger = Logger.GetLogger(SafeService);
		}
	}
}
