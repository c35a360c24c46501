/*
 * Exercises the network helpers against a loopback HTTP site and a loopback TCP pair. TestHttpSite
 * answers requests on a background thread from a concurrent dictionary of documents, so a test can
 * change a document with Set while the site is serving. xUnit builds a new NetworkTests instance
 * for each test, so every test gets its own site and temp folder, and Dispose removes both. The
 * file updater and the download handler work on their own threads, so the tests poll with
 * TestHttpSite.WaitFor, and ReadOrNull lets that poll keep going while a file is absent or locked.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SolbeVex.Common.IO.Streams;
using SolbeVex.Common.Network;
using Xunit;

namespace SolbeVex.Common.Tests
{
    /// <summary>
    /// Loopback web site serving fixed documents by path; any other path gets 404.
    /// </summary>
    internal sealed class TestHttpSite : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Keys are request paths without the leading slash, e.g. "pkg/1.0". The dictionary is
        /// concurrent because Set runs on the test thread while Serve reads it on the listener
        /// thread.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> documents = new ConcurrentDictionary<string, string>();

        public TestHttpSite()
        {
            // Root ends with a slash, so Root + "config.xml" is served from the key "config.xml".
            Root = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(Root);
            listener.Start();
            // Serve runs on a background thread, so it cannot keep the process alive. It ends when
            // Dispose closes the listener.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Root { get; private set; }

        /// <summary>
        /// This is a public field rather than a property so that Serve can pass it by ref to
        /// Interlocked.Increment.
        /// </summary>
        public int Requests;

        public void Set(string path, string content)
        {
            documents[path] = content;
        }

        public static int FreePort()
        {
            // Port 0 makes the OS pick an unused loopback port. The probe is stopped again so that
            // the HttpListener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            // Closing the listener makes the blocked GetContext in Serve throw, which ends that
            // thread.
            listener.Close();
        }

        /// <summary>
        /// Polls up to 100 times at 50 ms intervals, about 5 s in all. It fails the test through
        /// Assert instead of returning a result.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 100; i++)
            {
                if (condition())
                    return;
                Thread.Sleep(50);
            }
            Assert.True(false, "Condition not met within 5 s");
        }

        /// <summary>
        /// The file's text, or null while it is missing or held open by a writer.
        /// </summary>
        public static string ReadOrNull(string path)
        {
            try
            {
                // The catch covers two cases: a file deleted between Exists and ReadAllText
                // (FileNotFoundException is an IOException), and a file still locked by its
                // writer.
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch (IOException)
            {
                return null;
            }
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    // Any failure, including the one caused by Close during Dispose, ends the
                    // serving loop quietly.
                    return;
                }

                // The count is taken before the lookup, so requests that get a 404 are counted
                // too.
                Interlocked.Increment(ref Requests);
                string content;
                // AbsolutePath "/pkg/1.0" becomes the key "pkg/1.0".
                if (documents.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out content))
                {
                    var body = Encoding.UTF8.GetBytes(content);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    // The download test expects this empty 404 response to reach the handler as a
                    // WebException.
                    context.Response.StatusCode = 404;
                }
                // Close sends the response. When StatusCode was not set, it goes out with the
                // default 200.
                context.Response.Close();
            }
        }
    }

    public class NetworkTests : IDisposable
    {
        private readonly TestHttpSite site = new TestHttpSite();
        /// <summary>
        /// A GUID in the name keeps concurrent or repeated runs from sharing a folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nettests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            site.Dispose();
            // Only the updater test creates the folder itself. In the download test the folder
            // exists only if the handler wrote under it.
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }


        [Fact]
        public void FileUpdaterCopiesTheUrlIntoTheFileAndFetchesAgainOnUpdate()
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "config.xml");
            site.Set("config.xml", "<a>1</a>");

            // The one-minute polling period is far longer than the test runs, so the second fetch
            // can only come from the explicit Update call.
            var updater = new FileUpdater { Url = new Uri(site.Root + "config.xml"), DownloadPath = path, PollingPeriod = TimeSpan.FromMinutes(1) };
            updater.Start();
            try
            {
                TestHttpSite.WaitFor(() => TestHttpSite.ReadOrNull(path) == "<a>1</a>");

                site.Set("config.xml", "<a>2</a>");
                updater.Update();
                TestHttpSite.WaitFor(() => TestHttpSite.ReadOrNull(path) == "<a>2</a>");
            }
            finally
            {
                updater.Stop();
            }
        }

        [Fact]
        public void DownloadHandlerDownloadsQueuedItemsAndReportsFailures()
        {
            site.Set("pkg/1.0", "package one");
            var handler = new DownloadHandler<string>();
            var started = new List<string>();
            var downloaded = new ConcurrentDictionary<string, DownloadItemEventArgs<string>>();
            var failed = new ConcurrentDictionary<string, DownloadItemEventArgs<string>>();
            handler.ItemDownloadStarted += (s, e) => { lock (started) started.Add(e.Item); };
            handler.ItemDownloaded += (s, e) => downloaded[e.Item] = e;
            handler.ItemDownloadFailed += (s, e) => failed[e.Item] = e;

            var goodPath = Path.Combine(folder, "sub", "one.bin");
            // The "sub" directory does not exist yet. Reading the file back proves that the
            // handler creates the target directory.
            handler.Add("one", new Uri(site.Root + "pkg/1.0"), goodPath);
            handler.Add("missing", new Uri(site.Root + "pkg/9.9"), Path.Combine(folder, "missing.bin"));

            TestHttpSite.WaitFor(() => downloaded.Count + failed.Count == 2);
            // The started events arrive in the order of the Add calls. The list is locked because
            // the handler raises its events off the test thread.
            Assert.Equal(new[] { "one", "missing" }, started);
            Assert.Equal("package one", File.ReadAllText(downloaded["one"].LocalPath));
            Assert.Equal(goodPath, downloaded["one"].LocalPath);
            Assert.IsType<WebException>(failed["missing"].Exception);
            // A failed download must leave no file behind.
            Assert.False(File.Exists(Path.Combine(folder, "missing.bin")));
            // IsDownloading can stay true for a moment after the events fire, so it is polled.
            TestHttpSite.WaitFor(() => !handler.IsDownloading("one") && !handler.IsDownloading("missing"));
        }

        [Fact]
        public void BufferedNetworkStreamKeepsItsReadDataOnFlushAndBuffersMoreThanOneBlock()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
            using (var server = listener.AcceptTcpClient())
            using (var stream = new BufferedNetworkStream(server.GetStream()) { ReadTimeout = 10000 })
            {
                var sent = new byte[3000];
                // The fixed seed 7 makes the 3000 bytes the same on every run.
                new Random(7).NextBytes(sent);
                client.GetStream().Write(sent, 0, sent.Length);
                // Waits until every sent byte sits in the server socket, so that buffering can
                // reach the full count.
                TestHttpSite.WaitFor(() => server.Available == sent.Length);

                var count = 0;
                while (count < sent.Length)
                {
                    // BufferAllData returns how many bytes are buffered so far. The loop repeats
                    // until all 3000 are held, which the test name describes as more than one
                    // block.
                    count = stream.BufferAllData();
                }
                // Flush must keep the buffered read data: the following Read has to return all
                // 3000 bytes, unchanged.
                stream.Flush();
                var read = new byte[sent.Length];
                Assert.Equal(sent.Length, stream.Read(read, 0, read.Length));
                Assert.Equal(sent, read);
            }
            listener.Stop();
        }
    }
}
