/*
 * Migrates settings into one local encoder config file. If the new file is absent, it loads the
 * old XML config or starts from defaults, overlays each station's audio device from a
 * tab-separated ini file, and writes the result as indented UTF-8 XML. The old and new files are
 * read and written by one serializer for the same local config type, so both share one schema.
 * Logger must be assigned before MigrateConfig runs, since every step logs through it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

using SolbeVex.Common;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.MediaEncoder.Config.Local;

namespace SolbeVex.MediaEncoder.Config
{
    /// <summary>
    /// Migrates the old config to the new format
    /// </summary>
    public class ConfigMigrator
    {
        private readonly XmlSerializer configSerializer;
        private readonly string iniPath;
        private readonly string oldConfigPath;
        private readonly string newConfigPath;

        public ConfigMigrator(string storageDirectory)
        {
            // The ini file and the old XML file are looked for two directory levels above the
            // current assembly directory, while the new file goes in the caller's storage
            // directory.
            var exePath = AssemblyHelper.GetCurrentDirectory() + @"\..\..\";

            iniPath = Path.Combine(exePath, "StationManager.ini");
            oldConfigPath = Path.Combine(exePath, "VideoEncoderConfig.xml");
            newConfigPath = Path.Combine(storageDirectory, "MediaEncoderConfig.xml");

            configSerializer = new XmlSerializer(typeof(MediaEncoderLocalConfig));
        }

        public ILogger Logger { get; set; }

        public void MigrateConfig()
        {
            // An existing new config wins outright, so migration runs at most once per storage
            // directory and never overwrites settings already saved there.
            if (File.Exists(newConfigPath))
            {
                Logger.LogMessage("New config already exists, skipping migration of old config.");
                return;
            }

            MediaEncoderLocalConfig config = GetOldConfig();
            ApplyIniConfig(config);
            SaveNewConfig(config);
        }

        private MediaEncoderLocalConfig GetOldConfig()
        { 
            if (!File.Exists(oldConfigPath))
            {
                Logger.LogMessage("No old VideoEncoder config found, creating new config.");
                return new MediaEncoderLocalConfig();
            }

            Logger.LogMessage("Retrieving existing VideoEncoder config from {0}", oldConfigPath);

            using (var xmlReader = new XmlTextReader(oldConfigPath))
            {
                // Clearing the resolver means external resources referenced by the old XML are not
                // fetched while it is deserialized.
                xmlReader.XmlResolver = null;
                return (MediaEncoderLocalConfig)configSerializer.Deserialize(xmlReader);
            }
        }

        private void ApplyIniConfig(MediaEncoderLocalConfig config)
        {
            if (!File.Exists(iniPath))
            {
                Logger.LogMessage("StationManager.ini not found, skipping merger with VideoEncoder config");
                return;
            }

            Logger.LogMessage("Reading StationManager.ini from {0}", iniPath);

            using (var streamReader = new StreamReader(iniPath))
            {
                var line = string.Empty;

                while ((line = streamReader.ReadLine()) != null)
                {
                    // A usable line holds at least four tab-separated fields, and only the first
                    // (station name) and third (audio device) are read. For "K1\tx\tLine In\ty",
                    // station K1 gets device "Line In".
                    var splitLine = line.Split('\t');

                    if (splitLine.Length < 4) continue;

                    string stationName = splitLine[0].Trim();
                    string audioDeviceName = splitLine[2].Trim();

                    Logger.LogMessage("Read station {0} from ini file", stationName);

                    // The trimmed name is compared with Id exactly, so a name that differs only in
                    // case adds a second station instead of updating the existing one.
                    var station = config.Stations.FirstOrDefault(s => s.Id == stationName);
                    if (station == null)
                    {
                        Logger.LogMessage("Station {0} not found in old config - creating new station", stationName);
                        station = new StationLocalConfig() { Id = stationName };
                        config.Stations.Add(station);
                    }

                    // This logs the device held before the assignment on the next line, not the
                    // one read from the ini file.
                    Logger.LogMessage("Setting device {0} for station {1}", station.AudioDeviceId, stationName);
                    station.AudioDeviceId = audioDeviceName;
                }
            }
        }

        private void SaveNewConfig(MediaEncoderLocalConfig config)
        {
            // The writer creates the file at newConfigPath; MigrateConfig only reaches this point
            // when that file did not exist.
            using (var xmlWriter = new XmlTextWriter(newConfigPath, Encoding.UTF8))
            {
                xmlWriter.Formatting = Formatting.Indented;
                configSerializer.Serialize(xmlWriter, config);
            }
        }

    }
}
