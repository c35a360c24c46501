using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using System.Xml.Serialization;
using SolbeVex.Common.AppFramework;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;
using StationManagerCommonLibs.StationManagerClient;

namespace SolbeVex.StationManagerClient.Core
{
    /// <summary>
    /// The user's server list, saved as a ServerDataList in serversFile, and the selected server.
    /// A file in the older list shape (LegacyServerDataList) is read too; the list is then saved
    /// in the current shape.
    /// </summary>
    public class ServerManager : IDisposable
    {
        private readonly string serversFile;
        private readonly AttributeManager attributeManager;
        private readonly Dispatcher dispatcher;
        private readonly ClientUpdater updater;
        private readonly StationManagerAdminHelperProxy adminHelper;
        private readonly ILogger logger;
        private readonly List<Server> servers = new List<Server>();
        private Server selectedServer;

        public ServerManager(string serversFile, AttributeManager attributeManager, Dispatcher dispatcher, ClientUpdater updater,
                             StationManagerAdminHelperProxy adminHelper, ILogger logger)
        {
            this.serversFile = serversFile;
            this.attributeManager = attributeManager;
            this.dispatcher = dispatcher;
            this.updater = updater;
            this.adminHelper = adminHelper;
            this.logger = logger;
        }

        public event ServerEventHandler ServerAdded = delegate { };
        public event ServerEventHandler ServerRemoved = delegate { };
        public event EventHandler SelectedServerChanged = delegate { };

        public Server[] Servers
        {
            get
            {
                lock (servers)
                {
                    return servers.ToArray();
                }
            }
        }

        public Server SelectedServer
        {
            get { return selectedServer; }
            set
            {
                if (selectedServer == value)
                {
                    return;
                }
                selectedServer = value;
                SelectedServerChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Adds the saved servers; each is announced through ServerAdded, which connects the
        /// auto-connect ones.
        /// </summary>
        public void LoadServers()
        {
            if (!File.Exists(serversFile))
            {
                return;
            }
            try
            {
                AddServers(ReadServerDataList(serversFile).Select(CreateServer).ToList());
            }
            catch (Exception e)
            {
                logger.LogMessage("Cannot read the servers list {0}", LogMessageType.Error, e, serversFile);
            }
        }

        /// <summary>
        /// Adds the server and saves the list; refreshViews announces it through ServerAdded.
        /// </summary>
        public void AddServer(Server server, bool refreshViews)
        {
            lock (servers)
            {
                servers.Add(server);
            }
            SaveServers();
            if (refreshViews)
            {
                ServerAdded(this, new ServerEventArgs(server));
            }
        }

        /// <summary>
        /// Adds the servers, saves the list once and announces each through ServerAdded.
        /// </summary>
        private void AddServers(List<Server> newServers)
        {
            if (newServers.Count == 0)
                return;
            lock (servers)
            {
                servers.AddRange(newServers);
            }
            SaveServers();
            foreach (var server in newServers)
            {
                ServerAdded(this, new ServerEventArgs(server));
            }
        }

        /// <summary>
        /// Removes the server (clearing the selection if it was selected), saves the list and
        /// disposes the server, which disconnects it.
        /// </summary>
        public void RemoveServer(Server server, bool refreshViews)
        {
            if (SelectedServer == server)
            {
                SelectedServer = null;
            }
            lock (servers)
            {
                servers.Remove(server);
            }
            SaveServers();
            if (refreshViews)
            {
                ServerRemoved(this, new ServerEventArgs(server));
            }
            server.Dispose();
        }

        public void SaveServers()
        {
            ExportServers(serversFile);
        }

        /// <summary>
        /// Replaces the servers with those of the file. False when the file can't be read; the
        /// servers are then left as they are.
        /// </summary>
        public bool ImportServers(string fileName)
        {
            List<ServerData> imported;
            try
            {
                imported = ReadServerDataList(fileName);
            }
            catch (Exception e)
            {
                logger.LogMessage("Cannot import the servers list {0}", LogMessageType.Error, e, fileName);
                return false;
            }

            foreach (var server in Servers)
            {
                RemoveServer(server, refreshViews: true);
            }
            AddServers(imported.Select(CreateServer).ToList());
            return true;
        }

        public bool ExportServers(string fileName)
        {
            var list = new ServerDataList();
            list.AddRange(Servers.Select(server => server.ServerData));
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
                using (var stream = File.Create(fileName))
                {
                    new XmlSerializer(typeof(ServerDataList)).Serialize(stream, list);
                }
                return true;
            }
            catch (Exception e)
            {
                logger.LogMessage("Cannot write the servers list {0}", LogMessageType.Error, e, fileName);
                return false;
            }
        }

        public Server[] GetServersWithStationName(string stationName)
        {
            return Servers.Where(server => server.ContainsStation(stationName)).ToArray();
        }

        public void RefreshServersStationNames()
        {
            foreach (var server in Servers.Where(server => server.IsComponentServiceConnected))
            {
                server.BeginRefreshStationNames();
            }
        }

        /// <summary>
        /// Disconnects and releases every server, without touching the saved list.
        /// </summary>
        public void Dispose()
        {
            SelectedServer = null;
            foreach (var server in Servers)
            {
                server.Dispose();
            }
        }

        private Server CreateServer(ServerData serverData)
        {
            var server = new Server(attributeManager, dispatcher, updater, adminHelper, logger.GetLogger());
            serverData.CopyTo(server.ServerData);
            return server;
        }

        /// <summary>
        /// Reads a list in the current shape, else in the older one (both have a Servers root).
        /// </summary>
        private static List<ServerData> ReadServerDataList(string fileName)
        {
            List<ServerData> list;
            using (var stream = File.OpenRead(fileName))
            {
                list = (ServerDataList)new XmlSerializer(typeof(ServerDataList)).Deserialize(stream);
            }
            if (list.Count > 0)
            {
                return list;
            }

            using (var stream = File.OpenRead(fileName))
            {
                var legacyList = (LegacyServerDataList)new XmlSerializer(typeof(LegacyServerDataList)).Deserialize(stream);
                return legacyList.List.Select(legacyServerData =>
                    {
                        var serverData = new ServerData();
                        legacyServerData.CopyTo(serverData);
                        return serverData;
                    }).ToList();
            }
        }
    }
}
