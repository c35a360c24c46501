/*
 * Applies a provisioning document received as XML onto the shared StationManagerConfig.
 * ApplyNewConfig first screens the document's error code. Then, under the writer lock, it fixes
 * the base URI for add-in packages and reconciles add-ins, services and stations, each compared
 * with existing entries by Name. Station reconciliation copies logging settings and reconciles
 * that station's mounts through one shared mounts mapper whose factory is rebound per station.
 * Nothing in this class writes changes back to storage.
 */
using System;
using System.Collections.Generic;
using SolbeVex.Common.Collections;
using SolbeVex.Common.Config;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Threading;

namespace SolbeVex.StationManagerServer.Config.Provisioning
{
	public class ProvisioningConfigMapper: XmlConfigMapper<StationManagerConfig, StationManagerProvisioningConfig>
	{
		/// <summary>
		/// Maps uppercased level names to LogMessageType. Several names collapse: EMERGENCY, ALERT
		/// and CRITICAL all give Critical, and NOTICE gives Info.
		/// </summary>
		private static readonly Dictionary<string, LogMessageType> FilterLevelLookup = new Dictionary<string, LogMessageType>() {
			{"EMERGENCY", LogMessageType.Critical},
			{"ALERT", LogMessageType.Critical},
			{"CRITICAL", LogMessageType.Critical},
			{"ERROR", LogMessageType.Error},
			{"WARNING", LogMessageType.Warning},
			{"NOTICE", LogMessageType.Info},
			{"INFO", LogMessageType.Info},
			{"DEBUG", LogMessageType.Debug}
		};

		private CollectionMapper<AddInConfig, StationManagerProvisioningConfig.ComponentConfig> addInsMapper;
		private CollectionMapper<ServiceConfig, StationManagerProvisioningConfig.ServiceConfig> servicesMapper;
		private CollectionMapper<StationConfig, StationManagerProvisioningConfig.StationConfig> stationsMapper;
		private CollectionMapper<MountConfig, StationManagerProvisioningConfig.StationConfig.MountConfig> mountsMapper;

		/// <summary>
		/// Base for resolving relative package paths. It is set in ApplyNewConfig before add-ins
		/// are mapped.
		/// </summary>
		private Uri packageUriBase;
    
    public ProvisioningConfigMapper(ILogger logger)
      : base("provisioning", logger)
    {
		  addInsMapper = new CollectionMapper<AddInConfig, StationManagerProvisioningConfig.ComponentConfig>(
		    (o, n) => (o.Name == n.Name),
		    ApplyAddInChanges
		  );
		  addInsMapper.CreateElement = () => new AddInConfig(logger.GetLogger());

		  servicesMapper = new CollectionMapper<ServiceConfig, StationManagerProvisioningConfig.ServiceConfig>(
		    (o, n) => (o.Name == n.Name),
			ApplyServiceChanges
		  );
		  servicesMapper.CreateElement = () => new ServiceConfig(logger.GetLogger());

		  stationsMapper = new CollectionMapper<StationConfig, StationManagerProvisioningConfig.StationConfig>(
		    (o, n) => (o.Name == n.Name),
			ApplyStationChanges
		  );
		  // No factory is given for stations, and the delete hook only clears Enabled on the
		  // station it is handed.
		  stationsMapper.CreateElement = null;
		  stationsMapper.DeleteElement = (c, i) => { i.Enabled = false; };
		  
		  // CreateElement is left unset here and assigned in ApplyStationChanges for each station.
		  mountsMapper = new CollectionMapper<MountConfig, StationManagerProvisioningConfig.StationConfig.MountConfig>(
		    (o, n) => (o.Name == n.Name),
			ApplyMountChanges
		  );
    }
    
    protected override void ApplyNewConfig(StationManagerProvisioningConfig newConfig)
    {
      // A rejected document changes nothing.
      if (!ValidateConfig(newConfig)) return;
      
      using (WriterLock r = new WriterLock(Config.SyncRoot))
      {
		// Must run before the add-in passes, which resolve relative paths against it. When
		// distpath is absent, Config.DistFilesUri must already be set, or the ToString call
		// throws.
		packageUriBase = new Uri(newConfig.Components.Distpath ?? Config.DistFilesUri.ToString());
		// Add-ins and stations go through Intersect then Union, while services go through Union
		// only.
		addInsMapper.Intersect(Config.AddIns, newConfig.Components.Components);
		addInsMapper.Union(Config.AddIns, newConfig.Components.Components);

		servicesMapper.Union(Config.Services, newConfig.Services);

		stationsMapper.Intersect(Config.Stations, newConfig.Stations);
        stationsMapper.Union(Config.Stations, newConfig.Stations);
      }
    }
    
    private bool ValidateConfig(StationManagerProvisioningConfig config)
    {
		// An absent or empty error code means a normal document.
		if (string.IsNullOrEmpty(config.ErrorCode)) {
			return true;
		}

		// After trimming, only AccountDisabled is tolerated: it is logged as a warning and the
		// document is still applied, so " AccountDisabled " passes. Any other code is logged as an
		// error, and the whole document is skipped.
		if (config.ErrorCode.Trim() != "AccountDisabled") {
			Log("An error occured fetching provisioning config - the server returned: " + config.ErrorCode, LogMessageType.Error);
			return false;
		}

		Log("Could not find any stations with the given credentials", LogMessageType.Warning);
		return true;
    }
    
    private void ApplyAddInChanges(AddInConfig addIn, StationManagerProvisioningConfig.ComponentConfig newComponent)
    {
      addIn.Name = newComponent.Name;
      // A null or malformed version string makes the Version constructor throw.
      addIn.Version = new Version(newComponent.Version);
      // Relative distfile paths are resolved against packageUriBase by standard URI rules. With a
      // base ending in /dist/, pkg.zip gives .../dist/pkg.zip. If the base ends in /dist with no
      // slash, the last segment is replaced, giving .../pkg.zip.
      Uri packageUri = new Uri(newComponent.PackageUri, UriKind.RelativeOrAbsolute);
      if (!packageUri.IsAbsoluteUri) packageUri = new Uri(packageUriBase, packageUri);
      addIn.PackageUri = packageUri;
    }
    
    private void ApplyServiceChanges(ServiceConfig service, StationManagerProvisioningConfig.ServiceConfig newService)
    {
      service.Name = newService.Name;
      service.ServiceUri = new Uri(newService.ServiceUri);
    }
    
    private void ApplyStationChanges(StationConfig station, StationManagerProvisioningConfig.StationConfig newStation)
    {
      station.Name = newStation.Name;
      station.Enabled = newStation.Enabled;
      station.Id = newStation.Id;
      // Provisioned delays are whole seconds, so a minDelay of 30 becomes a 30-second TimeSpan.
      station.Logging.MinReportDelay  = TimeSpan.FromSeconds(newStation.Logging.MinDelay);
      station.Logging.MaxReportDelay  = TimeSpan.FromSeconds(newStation.Logging.MaxDelay);
      station.Logging.ReportDelayFactor = newStation.Logging.DelayFactor;
      station.Logging.MaxFileSize        = newStation.Logging.MaxFileSize;
      station.Logging.FilterLevel        = GetFilterLevel(newStation.Logging.Level);
      station.Logging.IncludeMsInfo      = newStation.Logging.MsInfo;
      station.Logging.Enabled            = newStation.Logging.Enabled;

      // Rebinding the factory makes new mounts log through this station's logger. It must come
      // before the mount passes because the mapper is shared across stations.
      mountsMapper.CreateElement = () => new MountConfig(station.Logger.GetLogger());
      mountsMapper.Intersect(station.Mounts, newStation.Mounts);
      mountsMapper.Union(station.Mounts, newStation.Mounts);
    }

    private static LogMessageType GetFilterLevel(string level)
    {
      // Null, empty and unknown names all fall back to default(LogMessageType). Matching ignores
      // case, so "warning" gives Warning.
      if (string.IsNullOrEmpty(level)) return default(LogMessageType);
      
      string foundKey = level.ToUpper();
      
      if (!FilterLevelLookup.ContainsKey(foundKey)) return default(LogMessageType);
      return FilterLevelLookup[foundKey];
    }
    
    private void ApplyMountChanges(MountConfig mount, StationManagerProvisioningConfig.StationConfig.MountConfig newMount)
    {
      mount.Name = newMount.Name;
      mount.Enabled = newMount.Enabled;
      mount.Id = newMount.Id;
    }
  }
}
