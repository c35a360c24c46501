/*
 * Provides the client-side fixture and tests for ServerManager's server list: saving, loading,
 * importing, exporting, reading the older list format and editing a ServerData copy. ClientFixture
 * gives each test class instance its own temp folder set as GlobalConfig.CommonDir, a logger whose
 * messages it keeps, and one shared background dispatcher. Its NewManager and NewServer wire
 * ServerManager and Server to those same pieces. Because GlobalConfig.CommonDir and
 * SignIn.GroupFile are static and set per test, parallel test runs are turned off for the
 * assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using SolbeVex.Common.AppFramework;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Appender;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Security;
using SolbeVex.StationManagerClient.Core;
using StationManagerCommonLibs.StationManagerClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StationManager.Client.Tests
{
    /// <summary>
    /// A temp folder (the client's common folder and the user's files), a logger keeping its
    /// messages, a dispatcher on a background thread and a ServerManager over servers.xml.
    /// </summary>
    public class ClientFixture : IDisposable, ILogHandler
    {
        /// <summary>
        /// Created once per run on first use; every fixture shares this dispatcher.
        /// </summary>
        private static readonly Lazy<Dispatcher> UiDispatcher = new Lazy<Dispatcher>(() =>
        {
            Dispatcher dispatcher = null;
            var ready = new ManualResetEvent(false);
            // A background thread so its endless Dispatcher.Run loop doesn't keep the test process
            // alive.
            new Thread(() =>
            {
                dispatcher = Dispatcher.CurrentDispatcher;
                ready.Set();
                Dispatcher.Run();
            }) { IsBackground = true }.Start();
            // Blocks until the thread has captured its dispatcher; without this wait the lambda
            // could return null.
            ready.WaitOne();
            return dispatcher;
        });

        /// <summary>
        /// Written from whatever thread logs and read by tests, so every access locks the list.
        /// </summary>
        private readonly List<string> messages = new List<string>();

        public ClientFixture()
        {
            // A unique folder per fixture, so saved files from one test never reach another.
            Temp = Path.Combine(Path.GetTempPath(), "smclienttests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Temp);
            GlobalConfig.CommonDir = Temp;
            Logger = new InheritedContextLogger();
            Logger.AddLogHandler(this);
            AttributeManager = new AttributeManager(Path.Combine(Temp, "config.xml"), Logger, new ExceptionHandler(Logger));
            // ConnectionTests expects this version in its "Version up to date" log message.
            Updater = new ClientUpdater { Logger = Logger, CurrentVersion = new Version(4, 1, 9, 1) };
            AdminHelper = new StationManagerAdminHelperProxy("StationManagerAdminHelper.exe") { Logger = Logger };
        }

        public string Temp { get; private set; }
        public ILogger Logger { get; private set; }
        public AttributeManager AttributeManager { get; private set; }
        /// <summary>
        /// The UI thread's stand-in, one for the run: Mono runs a single dispatcher loop.
        /// </summary>
        public Dispatcher Dispatcher { get { return UiDispatcher.Value; } }
        public ClientUpdater Updater { get; private set; }
        public StationManagerAdminHelperProxy AdminHelper { get; private set; }
        public string ServersFile { get { return Path.Combine(Temp, "servers.xml"); } }

        public string[] Messages
        {
            // Returns a copy so callers can enumerate while logging continues on other threads.
            get { lock (messages) return messages.ToArray(); }
        }

        public void HandleLogEvent(LogEvent e)
        {
            lock (messages) messages.Add(e.Message);
        }

        /// <summary>
        /// When a list is given, ServerAdded and ServerRemoved are recorded in order as "added
        /// Name" and "removed Name".
        /// </summary>
        public ServerManager NewManager(List<string> events = null)
        {
            var manager = new ServerManager(ServersFile, AttributeManager, Dispatcher, Updater, AdminHelper, Logger);
            if (events != null)
            {
                manager.ServerAdded += (s, e) => events.Add("added " + e.Server.ServerData.ServerName);
                manager.ServerRemoved += (s, e) => events.Add("removed " + e.Server.ServerData.ServerName);
            }
            return manager;
        }

        /// <summary>
        /// A null address marks the server as local. A password also stores the user "operator" and
        /// sets both remember flags, so no sign-in prompt is needed.
        /// </summary>
        public Server NewServer(string name, string address = null, string password = null)
        {
            var server = new Server(AttributeManager, Dispatcher, Updater, AdminHelper, Logger);
            server.ServerData.ServerName = name;
            server.ServerData.IsLocalHost = address == null;
            server.ServerData.ServerAddress = address;
            if (password != null)
            {
                server.ServerData.RememberUserName = true;
                server.ServerData.UserName = "operator";
                server.ServerData.RememberPassword = true;
                server.ServerData.Password = password.ToSecureString();
            }
            return server;
        }

        public void Dispose()
        {
            // Recursive delete removes servers.xml, config.xml and anything the tests wrote under
            // the folder.
            Directory.Delete(Temp, true);
        }
    }

    public class ServerListTests : IDisposable
    {
        private readonly ClientFixture fixture = new ClientFixture();

        public void Dispose()
        {
            fixture.Dispose();
        }

        [Fact]
        public void ServersAreSavedWithTheirPasswordEncryptedAndLoadedBack()
        {
            var events = new List<string>();
            var manager = fixture.NewManager(events);
            manager.AddServer(fixture.NewServer("Local"), refreshViews: true);
            var studio = fixture.NewServer("Studio", "10.0.0.7", "s3cret-pass");
            studio.ServerData.IsAutoConnect = true;
            manager.AddServer(studio, refreshViews: true);
            var spare = fixture.NewServer("Spare", "10.0.0.8");
            manager.AddServer(spare, refreshViews: true);
            manager.SelectedServer = spare;
            // The server removed is the selected one, which is why SelectedServer is expected to
            // be null afterwards.
            manager.RemoveServer(spare, refreshViews: true);

            Assert.Equal(new[] { "added Local", "added Studio", "added Spare", "removed Spare" }, events);
            Assert.Null(manager.SelectedServer);
            // The file is already written by the add and remove calls themselves; no separate save
            // is called.
            var saved = File.ReadAllText(fixture.ServersFile);
            Assert.DoesNotContain("s3cret-pass", saved);
            Assert.Contains("<EncryptedPassword>" + studio.ServerData.EncryptedPassword + "</EncryptedPassword>", saved);
            // The saved element holds the same encrypted value as the ServerData, and it decrypts
            // back to the original.
            Assert.Equal("s3cret-pass", studio.ServerData.EncryptedPassword.Decrypt());

            events.Clear();
            var reloaded = fixture.NewManager(events);
            // Loading raises ServerAdded per saved server in file order; Spare was removed before
            // saving, so only two appear.
            reloaded.LoadServers();
            Assert.Equal(new[] { "added Local", "added Studio" }, events);
            var data = reloaded.Servers[1].ServerData;
            // For a remote server ActualServerAddress equals ServerAddress, while the local one
            // below reports "localhost".
            Assert.Equal(new object[] { "Studio", false, "10.0.0.7", "10.0.0.7", true, "operator" },
                         new object[] { data.ServerName, data.IsLocalHost, data.ServerAddress, data.ActualServerAddress, data.IsAutoConnect, data.UserName });
            Assert.Equal("s3cret-pass", data.Password.Unwrap());
            // User name and password are remembered, so no prompt is needed.
            Assert.False(reloaded.Servers[1].AuthenticationRequired);
            Assert.Equal("localhost", reloaded.Servers[0].ServerData.ActualServerAddress);
            reloaded.Dispose();
            manager.Dispose();
        }

        [Fact]
        public void ImportReplacesTheServersWithTheExportedOnesAndAnUnreadableFileChangesNothing()
        {
            var manager = fixture.NewManager();
            manager.AddServer(fixture.NewServer("Studio", "10.0.0.7", "pass"), refreshViews: true);
            manager.AddServer(fixture.NewServer("Backup", "10.0.0.9"), refreshViews: true);
            var exported = Path.Combine(fixture.Temp, "export", "servers-export.xml");
            // The export folder doesn't exist beforehand, and the export still reports success.
            Assert.True(manager.ExportServers(exported));

            var events = new List<string>();
            var other = fixture.NewManager(events);
            other.AddServer(fixture.NewServer("Old"), refreshViews: true);
            // Truncated XML that can't be parsed.
            File.WriteAllText(Path.Combine(fixture.Temp, "broken.xml"), "<Servers><ServerData>");
            Assert.False(other.ImportServers(Path.Combine(fixture.Temp, "broken.xml")));
            // A failed import leaves the existing list as it was.
            Assert.Equal(new[] { "Old" }, other.Servers.Select(s => s.ServerData.ServerName));

            Assert.True(other.ImportServers(exported));
            // A successful import first removes every current server, then adds the imported ones
            // in exported order.
            Assert.Equal(new[] { "added Old", "removed Old", "added Studio", "added Backup" }, events);
            Assert.Equal("pass", other.Servers[0].ServerData.Password.Unwrap());
            // The imported list is the one saved.
            Assert.Equal(File.ReadAllText(exported), File.ReadAllText(fixture.ServersFile));
            other.Dispose();
            manager.Dispose();
        }

        [Fact]
        public void LegacyListIsReadAndSavedInTheCurrentShape()
        {
            // Older shape: Servers/List/Server with Name, IsLocalHost, Address, optional UserName
            // and the password in InternalProperty2. The second entry's value was not made by
            // LegacyCipher.
            File.WriteAllText(fixture.ServersFile,
                "<Servers><List>" +
                "<Server><Name>Old Studio</Name><IsLocalHost>false</IsLocalHost><Address>10.0.0.5</Address>" +
                "<UserName>operator</UserName><InternalProperty2>" + LegacyCipher("old-pass") + "</InternalProperty2></Server>" +
                "<Server><Name>Old Spare</Name><IsLocalHost>false</IsLocalHost><Address>10.0.0.6</Address>" +
                "<InternalProperty2>bm90IGEgY2lwaGVy</InternalProperty2></Server>" +
                "</List></Servers>");
            var manager = fixture.NewManager();
            manager.LoadServers();

            var studio = manager.Servers[0].ServerData;
            // Both remember flags come out true, and the password decrypts through both layers.
            Assert.Equal(new object[] { "Old Studio", "10.0.0.5", true, "operator", true, "old-pass" },
                         new object[] { studio.ServerName, studio.ServerAddress, studio.RememberUserName, studio.UserName, studio.RememberPassword, studio.Password.Unwrap() });
            // A password that can't be decrypted is read as empty.
            var spare = manager.Servers[1].ServerData;
            Assert.Equal(new object[] { "Old Spare", false, true, "" },
                         new object[] { spare.ServerName, spare.RememberUserName, spare.RememberPassword, spare.Password.Unwrap() });
            // Loading the older file rewrites it at once in the current ServerData shape.
            Assert.Contains("<ServerData>", File.ReadAllText(fixture.ServersFile));
            manager.Dispose();
        }

        [Fact]
        public void EditedCopyIsCleanedOfWhatIsNotRememberedAndCopiedBack()
        {
            var server = fixture.NewServer("Studio", "10.0.0.7", "pass");
            server.ServerData.HasDomain = true;
            server.ServerData.DomainName = "RADIO";
            // With HasDomain set, ActualDomainName is the DomainName.
            Assert.Equal("RADIO", server.ServerData.ActualDomainName);
            var copy = new ServerData();
            // Edits go to a separate copy, which is then copied back the way an edit dialog would.
            server.ServerData.CopyTo(copy);
            var changes = new List<string>();
            // Subscribed after the first copy, so only changes from the copy-back are recorded.
            server.ServerData.PropertyChanged += (s, e) => changes.Add(e.PropertyName);

            copy.RememberPassword = false;
            copy.HasDomain = false;
            // With RememberPassword off, Cleanup clears the password, which raises
            // EncryptedPassword and Password changes on copy-back.
            copy.Cleanup();
            copy.CopyTo(server.ServerData);
            // ActualDomainName is raised twice, once after HasDomain and once after DomainName.
            Assert.Equal(new[] { "RememberPassword", "EncryptedPassword", "Password", "HasDomain", "ActualDomainName", "DomainName", "ActualDomainName" }, changes);
            Assert.Equal(0, server.ServerData.Password.Length);
            Assert.Equal("operator", server.ServerData.UserName);
            // Without a domain, ActualDomainName falls back to the server address.
            Assert.Equal("10.0.0.7", server.ServerData.ActualDomainName);
            // No password is remembered any more, so authentication is required again.
            Assert.True(server.AuthenticationRequired);

            copy.IsLocalHost = true;
            copy.Cleanup();
            // For a local server, Cleanup also turns off RememberUserName and clears UserName.
            Assert.Equal(new object[] { false, null }, new object[] { copy.RememberUserName, copy.UserName });
            server.Dispose();
        }

        /// <summary>
        /// A password as the older client saved it: Rijndael with the key material of
        /// LegacyServerData, then DPAPI for the current user.
        /// </summary>
        private static string LegacyCipher(string password)
        {
            var plain = Encoding.UTF8.GetBytes(password);
            var encrypted = new RijndaelManaged { Padding = PaddingMode.PKCS7 }.CreateEncryptor(new byte[32], new byte[16]).TransformFinalBlock(plain, 0, plain.Length);
            // The Rijndael output is wrapped with ProtectedData for the current user and
            // Base64-encoded as the element text.
            return Convert.ToBase64String(ProtectedData.Protect(encrypted, new byte[16], DataProtectionScope.CurrentUser));
        }
    }
}
