/*
 * Converts legacy station manager settings into StationManagerLocal.xml beside the running
 * assembly, and does nothing if that file already exists. MigrateLegacyConfig builds an empty
 * StationManagerLocalConfig. MigrateIni adds stations from the tab-separated StationManager.ini,
 * and MigrateOverrideParams adds service endpoints and the distribution URL from
 * StationManagerConfig.xml. The result is then serialized as indented UTF-8 XML. The static Logger
 * must be assigned before the first call, because every path logs through it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using SolbeVex.Common;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.StationManagerServer.Config.Local;

namespace SolbeVex.StationManagerServer.MigrationTools
{
    public class ConfigMigrator
    {
        public static ILogger Logger { get; set; }

        public static void MigrateLegacyConfig()
        {
            Logger.Context["module"] = "ConfigMigrator";

            // The file is written even when neither legacy file exists, so after a completed run
            // later runs find it and return early.
            var newConfigPath = Path.Combine(AssemblyHelper.GetCurrentDirectory(), "StationManagerLocal.xml");

            if ( File.Exists(newConfigPath) )
            {
                Logger.LogMessage("{0} already exists, migration aborted.", newConfigPath);
                return;
            }

            var newConfig = new StationManagerLocalConfig();

            MigrateIni(newConfig);
            MigrateOverrideParams(newConfig);

            Logger.LogMessage("Saving migration results.");

            using ( var writer = new XmlTextWriter(newConfigPath, Encoding.UTF8) )
            {
                writer.Formatting = Formatting.Indented;

                var serializer = new XmlSerializer(typeof(StationManagerLocalConfig));

                serializer.Serialize(writer, newConfig);
            }

            Logger.LogMessage("Migration successfully completed.");
        }

        private static void MigrateIni(StationManagerLocalConfig newConfig)
        {
            var iniPath = Path.Combine(AssemblyHelper.GetCurrentDirectory(), "StationManager.ini");

            Logger.LogMessage("Migrating {0}", iniPath);

            // A missing ini just leaves the station list empty; unlike the override file, no
            // message says it was skipped.
            if ( !File.Exists(iniPath) )
            {
                return;
            }

            // each station have its own line with the following pattern "station-name	station-password	id	enable"
            using ( var reader = new StreamReader(iniPath) )
            {
                string line;
                while ( (line = reader.ReadLine()) != null )
                {
                    // Example: alpha, secret, 3 and 1 separated by tabs yield station alpha with
                    // password secret. Only the first two fields are read, so the id and enable
                    // columns are ignored, and lines with fewer than four fields are dropped.
                    var parts = line.Split('\t');
                    if ( parts.Length < 4 )
                    {
                        // skip invalid configs and lines
                        continue;
                    }

                    var station = new StationManagerLocalConfig.StationConfig
                    {
                        Name = parts[0].Trim(), 
                        Password = parts[1].Trim()
                    };

                    // Name and password are trimmed first, so a field of only spaces counts as
                    // empty and the line is skipped.
                    if ( String.IsNullOrEmpty(station.Name) || String.IsNullOrEmpty(station.Password) )
                    {
                        continue;
                    }

                    Logger.LogMessage("Adding station {0}", station.Name);
                    newConfig.Stations.Add(station);
                }
            }
        }

        private static void MigrateOverrideParams(StationManagerLocalConfig newConfig)
        {
            var overridePath = Path.Combine(AssemblyHelper.GetCurrentDirectory(), "StationManagerConfig.xml");

            Logger.LogMessage("Migrating {0}", overridePath);

            if ( !File.Exists(overridePath) )
            {
                Logger.LogMessage(overridePath + " does not exist, skipping.");
                return;
            }

            Logger.LogMessage("Loading {0}", overridePath);
            // XDocument.Load throws on malformed XML, and the exception propagates out of
            // MigrateLegacyConfig before anything is written.
            var config = XDocument.Load(overridePath);

            // get parameters which we are interested in
            var clientServicesUrl = GetOverrideParam(config, "clientservicesurl");
            if ( !String.IsNullOrEmpty(clientServicesUrl) )
            {
                // client services param is presented
                Logger.LogMessage("Setting default client services");
                SetDefaultClientServices(newConfig, clientServicesUrl);
            }

            var provisioningUrl = GetOverrideParam(config, "provisioningurl");
            if ( !String.IsNullOrEmpty(provisioningUrl) )
            {
                // provisioning url param is presented
                Logger.LogMessage("Setting distfilesurl to {0}", provisioningUrl);
                newConfig.DistFilesUri = provisioningUrl;
            }
        }

        private static string GetOverrideParam(XDocument config, string parameter)
        {
            // Searches every Param element at any depth for a Name attribute equal to parameter
            // (case-sensitive) and returns the text of that element's first Value descendant; no
            // match gives null. Only the first matching Param is evaluated, and it must contain a
            // Value element, otherwise First throws InvalidOperationException.
            return config.Descendants("Param").Where(node => ((string)node.Attribute("Name")) == parameter).Select(node => (string)node.Descendants("Value").First()).FirstOrDefault();
        }

        private static void SetDefaultClientServices(StationManagerLocalConfig localConfig, string baseClientServicesUrl)
        {
            Logger.LogMessage("Using {0} as a client services url.", baseClientServicesUrl);

            // GetRootUrl doubles as validation: an unparsable URL returns empty and no services
            // are added.
            var rootUrl = GetRootUrl(baseClientServicesUrl);
            if ( String.IsNullOrEmpty(rootUrl) )
            {
                Logger.LogMessage("{0} is not a valid client services URL.", baseClientServicesUrl);
                return;
            }

            // Appending the slash keeps the last path segment: a base ending in /cs gives
            // /cs/stationmanager rather than /csstationmanager.
            if ( !baseClientServicesUrl.EndsWith("/") )
            {
                baseClientServicesUrl += "/";
            }

            AddNewServiceConfig(localConfig, "stationmanager", baseClientServicesUrl + "stationmanager");
            AddNewServiceConfig(localConfig, "sysinfo-server", baseClientServicesUrl + "stationmanager-system-info");
            AddNewServiceConfig(localConfig, "station-auth", baseClientServicesUrl + "stationmanager-station-auth");
            AddNewServiceConfig(localConfig, "events", baseClientServicesUrl + "stationmanager-events");
            // Four services hang off the full base path, while notification hangs off the host
            // root. With base path /cs on port 8080, the first becomes /cs/stationmanager, and
            // notification becomes the port-8080 root plus services/1.0/notificationManager.
            AddNewServiceConfig(localConfig, "notification", rootUrl + "services/1.0/notificationManager");
        }

        private static string GetRootUrl(string url)
        {
            try
            {
                var uri = new Uri(url);
                // The result always uses http and always names the port; Uri.Port supplies the
                // scheme's default port when the URL gives none.
                return "http://" + uri.Host + ":" + uri.Port + "/";
            }
            catch ( Exception )
            {
                return string.Empty;
            }
        }

        private static void AddNewServiceConfig(StationManagerLocalConfig localConfig, string name, string url)
        {
            Logger.LogMessage("{0} service being assigned following url {1}", name, url);
            localConfig.Services.Add(new StationManagerLocalConfig.ServiceConfig
            {
                Name = name,
                ServiceUri = url
            });
        }

    }
}
