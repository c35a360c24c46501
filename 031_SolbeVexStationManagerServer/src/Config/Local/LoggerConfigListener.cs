/*
 * Builds a SentryConfig from the shared config and republishes it whenever anything feeding it
 * changes. The constructor hooks the station and service collections plus each existing station's
 * mounts and logging settings. Each later change runs RebuildFilterSettings and raises
 * FilterChanged with the fresh result. The constructor raises nothing, so Initialize must be
 * called once after subscribers attach to publish the starting state.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

using SolbeVex.Common.Logging.Sentry;
using SolbeVex.Common.Logging;

namespace SolbeVex.StationManagerServer.Config.Local
{
  public class LoggerConfigListener
  {
    /// <summary>
    /// Starts with an empty handler, so raising it with no subscribers does not throw.
    /// </summary>
    public event Action<SentryConfig> FilterChanged = config => {};

    private readonly StationManagerConfig config;

    public LoggerConfigListener(StationManagerConfig smConfig)
    {
      config = smConfig;
      config.Stations.CollectionChanged += Stations_CollectionChanged;
      config.Services.CollectionChanged += OnCollectionChanged;
      AddStations(config.Stations);
    }

    public void Initialize()
    {
      FilterChanged(RebuildFilterSettings());
    }

    /// <summary>
    /// Move and Reset return without rebuilding or re-hooking. Replace detaches the old stations
    /// before hooking the new ones.
    /// </summary>
    private void Stations_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      switch (e.Action)
      {
        case NotifyCollectionChangedAction.Move:
        case NotifyCollectionChangedAction.Reset:
          return;
        case NotifyCollectionChangedAction.Replace:
          RemoveStations(ListToStationConfigs(e.OldItems));
          AddStations(ListToStationConfigs(e.NewItems));
          break;
        case NotifyCollectionChangedAction.Add:
          AddStations(ListToStationConfigs(e.NewItems));
          break;
        case NotifyCollectionChangedAction.Remove:
          RemoveStations(ListToStationConfigs(e.OldItems));
          break;
      }
      FilterChanged(RebuildFilterSettings());
    }

    /// <summary>
    /// Each key from GetLoggingConfigs becomes one mount filter. A repeated key would make
    /// Dictionary.Add throw ArgumentException.
    /// </summary>
    private SentryConfig RebuildFilterSettings()
    {
	  var mounts = new Dictionary<string, LogFilterConfig>();
      foreach (var item in config.GetLoggingConfigs())
      {
        // MinLevel is clamped: any level comparing at or below Warning becomes Warning, and higher
        // levels pass through unchanged.
        mounts.Add(item.Key, new LogFilterConfig
        {
          Enabled = item.Value.Enabled,
		  MinLevel = item.Value.FilterLevel <= LogMessageType.Warning ? LogMessageType.Warning : item.Value.FilterLevel
        });
      }

      // The URI of the first service named exactly "sentry" is used. With no such service,
      // SentryUrl stays null.
      string sentryServiceName = null;
      foreach (var service in config.Services)
      {
        if (service.Name == "sentry") {
			sentryServiceName = service.ServiceUri.ToString();
			break;
		}
      }

      return new SentryConfig
      {
        SentryUrl = sentryServiceName,
        MountFilters = mounts
      };
    }

    /// <summary>
    /// Hooks both the mount list and the logging settings of each station, so either kind of change
    /// rebuilds the filters.
    /// </summary>
    private void AddStations(IEnumerable<StationConfig> stationConfigs)
    {
      foreach (var stationConfig in stationConfigs)
      {
        stationConfig.Mounts.CollectionChanged += OnCollectionChanged;
        stationConfig.Logging.PropertyChanged += Logging_PropertyChanged;
      }
    }

    private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      FilterChanged(RebuildFilterSettings());
    }

    /// <summary>
    /// Only the logging handler is detached here.
    /// </summary>
    private void RemoveStations(IEnumerable<StationConfig> stationConfigs)
    {
      foreach (var stationConfig in stationConfigs)
      {
        stationConfig.Logging.PropertyChanged -= Logging_PropertyChanged;
      }
    }

    private void Logging_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      FilterChanged(RebuildFilterSettings());
    }

    private IEnumerable<StationConfig> ListToStationConfigs(IList configs)
    {
      // A null list yields an empty sequence, and OfType drops any item that is not a
      // StationConfig.
      if (configs == null) return new List<StationConfig>();
      return configs.OfType<StationConfig>();
    }
  }
}
