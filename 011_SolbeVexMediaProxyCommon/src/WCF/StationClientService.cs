/*
 * Wraps the station service for clients. Calls forward to the remote Service, while a one-second
 * timer polls the station list, compares it by name with a local cache and raises added, modified
 * and removed events. Shutdown stops the timer and empties the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SolbeVex.Common.Wcf.Proxies;
using SolbeVex.Common.Wcf.Settings;

namespace SolbeVex.MediaProxy.Common.WCF
{
	public class StationClientService : WcfClientProxy<IStationService>, IStationService
	{
		private readonly List<StationModel> cachedStations = new List<StationModel>();
		private readonly object stationsRefreshLock = new object();
		/// <summary>
		/// Each event starts with an empty handler, so Invoke never meets a null delegate.
		/// </summary>
		public event StationModelEventHandler StationAdded = (m, n) => { };
		public event StationModelEventHandler StationModified  = (m, n) => { };
		public event StationModelEventHandler StationRemoved  = (m, n) => { };
		private bool refreshingStations;
		private Timer stationsRefreshTimer;

		public override void StartUp(WcfClientSettings settings, string path)
		{
			StartService(settings, ServiceNames.StationService);
			// A zero due time runs the first refresh at once, then once each second.
			stationsRefreshTimer = new Timer(OnStationsRefresh, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
		}

		public List<StationModel> Stations
		{
			get 
			{
				return Service.Stations;
			}
		}

		public void Open()
		{
			Service.Open();
		}

		public void Close()
		{
			Service.Close();
		}

		public void CheckPulse()
		{
		}

		public void AbortProfanityFiltering(string stationName)
		{
			Service.AbortProfanityFiltering(stationName);
		}

		public void StartProfanityFiltering(string stationName, TimeSpan delay)
		{
			Service.StartProfanityFiltering(stationName, delay);
		}

		public void SaveCuepointDelayCorrection(string stationName, TimeSpan newDelayCorrection)
		{
			Service.SaveCuepointDelayCorrection(stationName, newDelayCorrection);
		}

		public override void Shutdown()
		{
			base.Shutdown();

			if (stationsRefreshTimer != null)
			{
				lock (stationsRefreshLock)
				{
					stationsRefreshTimer.Dispose();
					stationsRefreshTimer = null;
				}
			}

			cachedStations.Clear();
		}

		private void OnStationsRefresh(object state)
		{
			lock (stationsRefreshLock)
			{
				// A tick that arrives while a slow remote call is still running returns without
				// polling.
				if (refreshingStations)
				{
					return;
				}

				refreshingStations = true;
			}

			try
			{
				List<StationModel> retrievedStations = Stations;

				//Find ones that where deleted
				foreach (var cachedStation in cachedStations.ToList())
				{
					// The loop walks a ToList copy, since removing from cachedStations during
					// enumeration throws.
					if (!retrievedStations.Any(s => s.Name == cachedStation.Name))
					{
						cachedStations.Remove(cachedStation);
						StationRemoved.Invoke(this, cachedStation);
					}
				}

				// With cache {A, B} and server {B, C}, A was removed above, C is added here, and B
				// raises StationModified, as every already known station does on each pass.
				foreach (var station in retrievedStations)
				{
					if (!cachedStations.Any(s => s.Name == station.Name))
					{
						cachedStations.Add(station);
						StationAdded.Invoke(this, station);
					}
					else
					{
						StationModified.Invoke(this, station);
					}
				}
			}
			catch (Exception ex)
			{
				OnExceptionOccurred(ex);
			}
			finally
			{
				// Reset in finally so a failed pass doesn't block later ticks.
				refreshingStations = false;
			}
		}		
	}
}
