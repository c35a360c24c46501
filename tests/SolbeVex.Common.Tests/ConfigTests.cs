using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using SolbeVex.Common.Config;
using SolbeVex.Common.Events;
using SolbeVex.Common.IO;
using SolbeVex.Common.Logging.Logger;
using Xunit;

namespace SolbeVex.Common.Tests
{
    [XmlRoot("stations")]
    public class StationsXml
    {
        [XmlElement("station")]
        public List<StationXml> Stations { get; set; }
    }

    public class StationXml
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("active")]
        public bool Active { get; set; }
    }

    public class StationItem
    {
        public string Name { get; set; }
        public bool Active { get; set; }
    }

    public class ConfigTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "cfgtests-" + Guid.NewGuid().ToString("N"));

        public ConfigTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private class MemoryStore : IConfigStore
        {
            /// <summary>
            /// The empty delegate lets Update raise the event with no subscribers.
            /// </summary>
            public event EventHandler<BytesEventArgs> Changed = delegate { };
            public void Start() { }
            public void Stop() { }
            /// <summary>
            /// Raised on the caller's thread before Update returns, so the mapper has applied it
            /// when the asserts run.
            /// </summary>
            public void Update(byte[] data) { Changed(this, new BytesEventArgs(data)); }
        }

        private class StationsMapper : XmlConfigMapper<List<StationItem>, StationsXml>
        {
            /// <summary>
            /// Items match by name. A match has its name and Active copied, and new items come from
            /// CreateElement.
            /// </summary>
            private readonly CollectionMapper<StationItem, StationXml> stations =
                new CollectionMapper<StationItem, StationXml>((o, n) => o.Name == n.Name, (o, n) => { o.Name = n.Name; o.Active = n.Active; })
                {
                    CreateElement = () => new StationItem()
                };

            public StationsMapper() : base("test", new NullLogger())
            {
            }

            protected override void ApplyNewConfig(StationsXml newConfig)
            {
                // Intersect drops items missing from the new document. Union then updates matches
                // in place and appends the rest, so existing instances survive.
                stations.Intersect(Config, newConfig.Stations);
                stations.Union(Config, newConfig.Stations);
            }
        }

        private static byte[] Bytes(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        private static string Next(BlockingCollection<string> changes, int timeout = 5000)
        {
            string change;
            return changes.TryTake(out change, timeout) ? change : null;
        }

        [Fact]
        public void XmlConfigMapperMergesEachStoreDocumentIntoTheConfigAndSkipsUnreadableOnes()
        {
            var store = new MemoryStore();
            var mapper = new StationsMapper { Store = store, Config = new List<StationItem>() };
            mapper.Start();

            // A missing active attribute reads as false.
            store.Update(Bytes("<stations><station name='A' active='true'/><station name='B'/></stations>"));
            var b = mapper.Config.Single(s => s.Name == "B");

            store.Update(Bytes("<stations><station name='B' active='true'/><station name='C'/></stations>"));
            Assert.Equal(new[] { "B", "C" }, mapper.Config.Select(s => s.Name));
            // B is the same object, now first since A went, and updated from the new document.
            Assert.Same(b, mapper.Config[0]);
            Assert.True(b.Active);

            // A document that fails to parse is skipped and the config keeps its items.
            store.Update(Bytes("no xml"));
            Assert.Equal(new[] { "B", "C" }, mapper.Config.Select(s => s.Name));
            mapper.Stop();
        }

        [Fact]
        public void FileConfigStoreRaisesTheFileContentAndItsChangesButNotItsOwnWrites()
        {
            var path = Path.Combine(folder, "local.xml");
            File.WriteAllText(path, "one");
            var watcher = new FileWriterWatcher { FilePath = path, OperationDelay = TimeSpan.FromMilliseconds(50) };
            var store = new FileConfigStore(watcher, new NullLogger());
            var changes = new BlockingCollection<string>();
            store.Changed += (s, e) => changes.Add(Encoding.UTF8.GetString(e.EventData));

            store.Start();
            try
            {
                // Timeout 0: Start raises the file's current content before returning.
                Assert.Equal("one", Next(changes, 0));

                File.WriteAllText(path, "two");
                Assert.Equal("two", Next(changes));

                store.Update(Bytes("three"));
                TestHttpSite.WaitFor(() => TestHttpSite.ReadOrNull(path) == "three");
                // The store's own write shows up on disk but raises no change.
                Assert.Null(Next(changes, 500));
            }
            finally
            {
                store.Stop();
            }
        }

        [Fact]
        public void WebConfigStoreStartsFromItsFileThenRaisesAndSavesNewDownloadsOnly()
        {
            using (var site = new TestHttpSite())
            {
                var path = Path.Combine(folder, "prov.xml");
                File.WriteAllText(path, "<p>0</p>");
                site.Set("prov", "<p>1</p>");
                var watcher = new FileWriterWatcher { FilePath = path, OperationDelay = TimeSpan.FromMilliseconds(50) };
                var store = new WebConfigStore("prov", watcher, TimeSpan.FromMinutes(1), TimeSpan.FromSeconds(5), new NullLogger());
                var changes = new BlockingCollection<string>();
                store.Changed += (s, e) => changes.Add(Encoding.UTF8.GetString(e.EventData));

                store.Url = new Uri(site.Root + "missing");
                store.Start();
                try
                {
                    // The URL gives nothing, so the store starts from the file's content.
                    Assert.Equal("<p>0</p>", Next(changes));

                    store.Url = new Uri(site.Root + "prov");
                    // A new download is raised and written to the file.
                    Assert.Equal("<p>1</p>", Next(changes));
                    TestHttpSite.WaitFor(() => TestHttpSite.ReadOrNull(path) == "<p>1</p>");

                    var requests = site.Requests;
                    store.Url = new Uri(site.Root + "prov");
                    // Downloading the same content again raises nothing.
                    TestHttpSite.WaitFor(() => site.Requests > requests);
                    Assert.Null(Next(changes, 500));
                }
                finally
                {
                    store.Stop();
                }
            }
        }
    }
}
