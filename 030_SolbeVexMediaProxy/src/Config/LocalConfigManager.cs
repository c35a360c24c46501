/*
 * Keeps one shared config holder that reads a MediaProxyLocalConfig from the XML file at
 * PathToGlobalConfig into CurrentConfig, writes it back on request, and reads or updates
 * per-station cue point delay corrections inside it. Callers must set PathToGlobalConfig and
 * Logger, then call LoadConfig, before SaveConfig or the station getter and setter, because those
 * dereference CurrentConfig. A missing file or any failure while loading leaves a
 * default-constructed config instead of throwing. Errors while saving reach the caller.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Logging;

namespace SolbeVex.MediaProxy.Config
{
    public class LocalConfigManager
    {
        #region Singleton

        /// <summary>
        /// The static initializer creates the instance. The empty static constructor stops the type
        /// being marked beforefieldinit, so the instance is built when the class is first used.
        /// </summary>
        private static readonly LocalConfigManager instance = new LocalConfigManager();

        static LocalConfigManager() { }

        private LocalConfigManager()
        { 
            /* Do nothing */
        }
        
        public ILogger Logger { get; set; }

        public static LocalConfigManager Instance
        {
            get
            {
                return instance;
            }
        }

        #endregion Singleton

        public MediaProxyLocalConfig  CurrentConfig { get; private set; }

        public string PathToGlobalConfig { get; set; }

        public void LoadConfig()
        {
            if (String.IsNullOrEmpty(PathToGlobalConfig))
            {
                throw new InvalidOperationException("You need to set the PathToGlobalConfigFile property before calling the Load() method.");
            }

            try
            {
                // A missing file is not an error. Constructor defaults are used and nothing is
                // logged.
                if (!File.Exists(PathToGlobalConfig))
                {
                    CurrentConfig = new MediaProxyLocalConfig();
                    return;
                }
            
                Logger.LogMessage("Loading config file from {0}", PathToGlobalConfig);
            
                using (StreamReader sr = new StreamReader(PathToGlobalConfig))
                {
                    XmlSerializer xmlDeserializer = new XmlSerializer(typeof(MediaProxyLocalConfig));
                    // XmlSerializer constructs the object before it assigns the elements it finds,
                    // so settings absent from the file keep the defaults set by the
                    // MediaProxyLocalConfig constructor.
                    CurrentConfig = (MediaProxyLocalConfig)xmlDeserializer.Deserialize(sr);
                }
            }
            catch (Exception x)
            {
                // Any exception, whether from IO or from malformed XML, is logged and replaced by
                // defaults, so LoadConfig does not throw after the path check.
                Logger.LogMessage("Failed loading config file - reverting to default config", LogMessageType.Error, x);
                CurrentConfig = new MediaProxyLocalConfig();
            }
        }

        public void SaveConfig()
        {
            // Only a null path is rejected here, unlike LoadConfig, which also rejects an empty
            // path.
            if (PathToGlobalConfig == null)
            {
                throw new InvalidOperationException("You need to set the path to the config file before saving.");
            }

            if (CurrentConfig == null)
            {
                throw new InvalidOperationException("You need to have loaded the config before trying to save it.");                
            }

            Logger.LogMessage("Saving config file to {0}", PathToGlobalConfig);

            // StreamWriter overwrites the whole file with the current in-memory settings.
            using (StreamWriter sw = new StreamWriter(PathToGlobalConfig))
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(MediaProxyLocalConfig));
                xmlSerializer.Serialize(sw, CurrentConfig);
            }
        }

        #region Specific config getter/setters

        public TimeSpan GetCuePointDelayCorrection(string stationName)
        {
            if (stationName == null)
                throw new ArgumentNullException("stationName");

            // Matching is exact and case-sensitive, unlike Stations.Find, which ignores case and
            // surrounding whitespace.
            var stationConfig = CurrentConfig.Stations.Find(s => s.Name == stationName);
            if (stationConfig != null)
            {
                return TimeSpan.FromMilliseconds(stationConfig.CuePointDelayCorrectionMs);
            }
            return TimeSpan.Zero;
        }

        public void SetCuePointDelayCorrection(string stationName, TimeSpan newDelayCorrection)
        {
            if (stationName == null)
                throw new ArgumentNullException("stationName");

            var stationConfig = CurrentConfig.Stations.Find(s => s.Name == stationName);
            if (stationConfig == null)
            {
                // Setting a correction for an unknown station adds a station entry to the config.
                // It is only persisted once SaveConfig runs.
                stationConfig = new StationLocalConfig {Name = stationName};
                CurrentConfig.Stations.Add(stationConfig);
            }

            // The cast truncates fractional milliseconds: a correction of 1.9 ms is stored as 1.
            stationConfig.CuePointDelayCorrectionMs = (int)newDelayCorrection.TotalMilliseconds;
        }

        #endregion
    }
}
