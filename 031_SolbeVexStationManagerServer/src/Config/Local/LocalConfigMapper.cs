/*
 * Keeps the shared StationManagerConfig in step with a locally stored XML file, in both
 * directions. Incoming file contents reach ApplyNewConfig. It copies each value the file actually
 * specified and reconciles the services and stations lists, all under the config's writer lock. In
 * the other direction, handlers watch three config properties, the station collection, and each
 * station's name, password and active flag. Every such change restarts one 500 ms one-shot timer,
 * so a burst of edits ends in a single save. When the timer fires, a snapshot is taken under a
 * reader lock, serialized with XmlSerializer and passed to Store.Update as bytes.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using System.Linq;

using SolbeVex.Common.Collections;
using SolbeVex.Common.Config;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Observer;
using SolbeVex.Common.Threading;

namespace SolbeVex.StationManagerServer.Config.Local
{
  public class LocalConfigMapper : XmlConfigMapper<StationManagerConfig, StationManagerLocalConfig>
  {
    /// <summary>
    /// Debounce window: each change pushes the next save at least this far into the future.
    /// </summary>
    private readonly TimeSpan CHANGE_DELAY = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Created with only a callback, so it stays idle until the first Change call. The -1 ms period
    /// passed to Change makes each arming fire once.
    /// </summary>
    private readonly Timer configChangedTimer;

    /// <summary>
    /// Only the three handled properties schedule a save. The collection properties are ignored
    /// here because station changes are tracked by the dedicated handlers below, and this class
    /// attaches no handlers to services.
    /// </summary>
    private PropertyChangedListener<StationManagerConfig> configChangeListener;
    private CollectionMapper<StationConfig, StationManagerLocalConfig.StationConfig> stationsMapper;
    private CollectionMapper<ServiceConfig, StationManagerLocalConfig.ServiceConfig> servicesMapper;

    public LocalConfigMapper(ILogger logger)
      : base("local", logger)
    {
      configChangedTimer = new Timer(OnConfigChangedTimerElapsed);

      configChangeListener = new PropertyChangedListener<StationManagerConfig>(this);
      configChangeListener.Handle(StationManagerConfig.DistFilesUriProperty, OnConfigChanged);
      configChangeListener.Handle(StationManagerConfig.DownloadTimeoutProperty, OnConfigChanged);
      configChangeListener.Handle(StationManagerConfig.SysInfoServiceNotifyPeriodProperty, OnConfigChanged);
      configChangeListener.Ignore(StationManagerConfig.StationsProperty);
      configChangeListener.Ignore(StationManagerConfig.AddInsProperty);
      configChangeListener.Ignore(StationManagerConfig.ServicesProperty);

      // Existing and incoming stations are compared by Name. ApplyStationChanges is the hook that
      // copies the file's values onto a station entry.
      stationsMapper = new CollectionMapper<StationConfig, StationManagerLocalConfig.StationConfig>(
        (o, n) => o.Name == n.Name,
        ApplyStationChanges
      );
      // Each new station entry gets its own logger obtained from the constructor's logger.
      stationsMapper.CreateElement = () => new StationConfig(logger.GetLogger());

      servicesMapper = new CollectionMapper<ServiceConfig, StationManagerLocalConfig.ServiceConfig>(
        (o, n) => o.Name == n.Name,
        ApplyServiceChanges
      );
      servicesMapper.CreateElement = () => new ServiceConfig(logger.GetLogger());
    }

    protected override void ApplyNewConfig(StationManagerLocalConfig newConfig)
    {
      // The writer lock keeps readers, including the save snapshot, from seeing a half-applied
      // file.
      using (WriterLock r = new WriterLock(Config.SyncRoot))
      {
        // Each value is copied only when its Specified flag is set. An element missing from the
        // file therefore leaves the current setting untouched rather than resetting it to zero. A
        // malformed distfiles-uri makes the Uri constructor throw.
        if (newConfig.DistFilesUriSpecified)
			Config.DistFilesUri = new Uri(newConfig.DistFilesUri);
	  		
		if (newConfig.DownloadTimeoutSecSpecified)
			Config.DownloadTimeout = GetTimeSpan(newConfig.DownloadTimeoutSec);
			
		if (newConfig.ProblemTimeoutSecSpecified)
			Config.ProblemTimeout = GetTimeSpan(newConfig.ProblemTimeoutSec);
			
		if (newConfig.ErrorTimeoutSecSpecified)
			Config.ErrorTimeout = GetTimeSpan(newConfig.ErrorTimeoutSec);

		if (newConfig.SysInfoServiceNotifyPeriodHourSpecified)
			Config.SysInfoServiceNotifyPeriod = TimeSpan.FromHours(newConfig.SysInfoServiceNotifyPeriodHour);
			
		if (newConfig.EventServicePollingPeriodSecondsSpecified)
			Config.EventServicePollingPeriod = TimeSpan.FromSeconds(newConfig.EventServicePollingPeriodSeconds);
			
	  if (newConfig.ConnectionLimitSpecified)
			Config.ConnectionLimit = newConfig.ConnectionLimit;
	
		// Services pass only through Union, while stations go through Intersect and then Union, in
		// that order.
		servicesMapper.Union(Config.Services, newConfig.Services);

		stationsMapper.Intersect(Config.Stations, newConfig.Stations);
        stationsMapper.Union(Config.Stations, newConfig.Stations);
      }
    }

    /// <summary>
    /// Negative seconds map to -1 ms, the same value as Timeout.InfiniteTimeSpan. For example, -5
    /// gives -1 ms and 30 gives 30 seconds.
    /// </summary>
    private TimeSpan GetTimeSpan(double seconds)
    {
      return seconds < 0 ? TimeSpan.FromMilliseconds(-1) : TimeSpan.FromSeconds(seconds);
    }

    /// <summary>
    /// Inverse of GetTimeSpan for saving. Any negative span is written as -1, so -5 read from the
    /// file comes back as -1 after a round trip.
    /// </summary>
    private double GetSeconds(TimeSpan timeSpan)
    {
      return timeSpan < TimeSpan.Zero ? -1D : timeSpan.TotalSeconds;
    }

    private void ApplyStationChanges(StationConfig station, StationManagerLocalConfig.StationConfig newStation)
    {
      station.Name = newStation.Name;
      station.Password = newStation.Password;
      // A station without an active attribute is treated as active.
      station.Active = newStation.ActiveSpecified ? newStation.Active : true;
    }

    private void ApplyServiceChanges(ServiceConfig service, StationManagerLocalConfig.ServiceConfig newService)
    {
      service.Name = newService.Name;
      service.ServiceUri = new Uri(newService.ServiceUri);
      // Marks the service as set from the local file. Only services carrying this flag are written
      // back on save.
      service.IsConfigOverride = true;
    }

    /// <summary>
    /// Stations present now are hooked here, and stations added later are hooked in
    /// OnStationsCollectionChanged. Both paths must subscribe the same handler.
    /// </summary>
    protected override void RegisterConfigChanges(StationManagerConfig newConfig)
    {
      if (newConfig == null) return;
      configChangeListener.Register(newConfig);
      using (ReaderLock r = new ReaderLock(newConfig.SyncRoot))
      {
        newConfig.Stations.CollectionChanged += OnStationsCollectionChanged;
        foreach (StationConfig station in newConfig.Stations)
        {
          station.PropertyChanged += OnStationConfigPropertyChanged;
        }
      }
    }

    /// <summary>
    /// Must mirror RegisterConfigChanges. A handler left attached would keep scheduling saves from
    /// a config that is no longer current, and one attached twice would fire twice.
    /// </summary>
    protected override void UnregisterConfigChanges(StationManagerConfig oldConfig)
    {
      if (oldConfig == null) return;
      configChangeListener.Unregister();
      using (new ReaderLock(oldConfig.SyncRoot))
      {
        oldConfig.Stations.CollectionChanged -= OnStationsCollectionChanged;
        foreach (StationConfig station in oldConfig.Stations)
        {
          station.PropertyChanged -= OnStationConfigPropertyChanged;
        }
      }
    }

    private void OnStationsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      // OldItems or NewItems is null for actions that carry no such items, so each loop falls back
      // to an empty array.
      foreach (StationConfig station in e.OldItems ?? new StationConfig[0])
      {
        station.PropertyChanged -= OnStationConfigPropertyChanged;
      }
      foreach (StationConfig station in e.NewItems ?? new StationConfig[0])
      {
        station.PropertyChanged += OnStationConfigPropertyChanged;
      }
      // Any collection change, including a pure reorder, schedules a save.
      configChangedTimer.Change(CHANGE_DELAY, TimeSpan.FromMilliseconds(-1));
    }

    private void OnStationConfigPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
		// Only name, password and active matter because those are the only station fields the save
		// writes. Other property changes return early.
		if (!(e.PropertyName == StationConfig.NameProperty
        || e.PropertyName == StationConfig.PasswordProperty
        || e.PropertyName == StationConfig.ActiveProperty))
			return;
      
      configChangedTimer.Change(CHANGE_DELAY, TimeSpan.FromMilliseconds(-1));
    }

    private void OnConfigChanged(object sender, EventArgs e)
    {
      configChangedTimer.Change(CHANGE_DELAY, TimeSpan.FromMilliseconds(-1));
    }

    /// <summary>
    /// Runs on a thread-pool thread when the debounce timer expires.
    /// </summary>
    private void OnConfigChangedTimerElapsed(object obj)
    {
      Log("Saving " + Name + " config changes", SolbeVex.Common.Logging.LogMessageType.Info);
      // Values are copied into a fresh object under the reader lock. Serialization happens after
      // the lock is released, so the config is not held during the XML work.
      StationManagerLocalConfig local = new StationManagerLocalConfig();
      using (new ReaderLock(Config.SyncRoot))
      {
        // Only values whose Specified flag is set on the live config are copied, so settings that
        // were never given stay absent from the saved file.
        if (Config.DistFilesUriSpecified)
          local.DistFilesUri = Config.DistFilesUri.ToString();
        if (Config.DownloadTimeoutSpecified)
          local.DownloadTimeoutSec = GetSeconds(Config.DownloadTimeout);
        if (Config.ProblemTimeoutSpecified)
          local.ProblemTimeoutSec = GetSeconds(Config.ProblemTimeout);
        if (Config.ErrorTimeoutSpecified)
          local.ErrorTimeoutSec = GetSeconds(Config.ErrorTimeout);
        if (Config.SysInfoServiceNotifyPeriodSpecified)
          local.SysInfoServiceNotifyPeriodHour = Config.SysInfoServiceNotifyPeriod.TotalHours;
        if (Config.EventServicePollingPeriodSpecified)
          local.EventServicePollingPeriodSeconds = Config.EventServicePollingPeriod.TotalSeconds;
		if (Config.ConnectionLimitSpecified)
		  local.ConnectionLimit = Config.ConnectionLimit;
		  
		// Every station is written with Active assigned, so the saved file carries an explicit
		// active attribute for each one.
		local.Stations = Config.Stations.Select(
		  station => new StationManagerLocalConfig.StationConfig {
		    Name = station.Name,
		    Password = station.Password,
		    Active = station.Active
		  }
		).ToList();
		  
		// Services without IsConfigOverride are left out, so only file-set services reappear in
		// the saved file.
		local.Services = Config.Services.Where(
		  service => service.IsConfigOverride
		).Select(
		  service => new StationManagerLocalConfig.ServiceConfig {
		    Name = service.Name,
		    ServiceUri = service.ServiceUri.ToString()
		  }
		).ToList();
      }
      XmlSerializer serializer = new XmlSerializer(typeof(StationManagerLocalConfig));
      using (MemoryStream stream = new MemoryStream())
      {
        serializer.Serialize(stream, local);
        Store.Update(stream.ToArray());
      }
    }
  }
}
