/*
 * Exercises UpdateHelper end to end. Packages built with the tar tool are served once by a local
 * HttpListener, fetched with DownloadUpdate and unpacked with ExtractUpdate. xUnit builds a new
 * instance for each test, so every test gets its own temporary root, which Dispose deletes with
 * all its content.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace SolbeVex.Common.Tests
{
    public class UpdateHelperTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "updtests-" + Guid.NewGuid().ToString("N"));

        public UpdateHelperTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Packs with the tar tool, as the README tells to build packages.
        /// </summary>
        private static void Tar(string workingDirectory, string arguments)
        {
            var tar = Process.Start(new ProcessStartInfo("tar", arguments) { WorkingDirectory = workingDirectory, UseShellExecute = false });
            tar.WaitForExit();
            Assert.Equal(0, tar.ExitCode);
        }

        /// <summary>
        /// Serves the package bytes at url once, or answers 404 when there are none.
        /// </summary>
        private static HttpListener Serve(string url, byte[] package)
        {
            var listener = new HttpListener();
            // HttpListener prefixes must end with a slash, so the url is cut after its last one;
            // ".../distfiles/StationManager.alredor.gz" listens on ".../distfiles/".
            listener.Prefixes.Add(url.Substring(0, url.LastIndexOf('/') + 1));
            listener.Start();
            // A single request is answered on a background thread, which cannot keep the process
            // alive if no request comes.
            new Thread(() =>
            {
                var context = listener.GetContext();
                if (package == null)
                    context.Response.StatusCode = 404;
                else
                    context.Response.OutputStream.Write(package, 0, package.Length);
                context.Response.Close();
            }) { IsBackground = true }.Start();
            return listener;
        }

        [Fact]
        public void PackageIsDownloadedAndUnpackedOverTheInstalledFiles()
        {
            var source = Path.Combine(root, "source");
            // With the leading "./" that tar adds, this path reaches 144 characters. That is
            // beyond the 100-byte name field of a plain tar header, so long-name entries must be
            // handled.
            var deepName = "AddIns/" + new string('d', 90) + "/" + new string('f', 40) + ".dll";
            Directory.CreateDirectory(Path.Combine(source, Path.GetDirectoryName(deepName)));
            Directory.CreateDirectory(Path.Combine(source, "Empty"));
            var exe = new byte[1500];
            // 1500 seeded random bytes span three 512-byte tar blocks, so content crossing block
            // boundaries must come back whole.
            new Random(1).NextBytes(exe);
            File.WriteAllBytes(Path.Combine(source, "StationManager.exe"), exe);
            File.WriteAllText(Path.Combine(source, deepName), "deep");
            Tar(source, "-czf ../StationManager.alredor.gz .");

            var url = "http://127.0.0.1:" + TestHttpSite.FreePort() + "/distfiles/StationManager.alredor.gz";
            // The bin folder does not exist yet, and the extraction below reads the package from
            // there.
            var package = Path.Combine(root, "bin", "StationManager.alredor.gz");
            using (var listener = Serve(url, File.ReadAllBytes(Path.Combine(root, "StationManager.alredor.gz"))))
            {
                UpdateHelper.DownloadUpdate(url, package, TimeSpan.FromSeconds(10));
            }

            var installed = Path.Combine(root, "installed");
            Directory.CreateDirectory(installed);
            // The old content shows that extraction overwrites files already installed.
            File.WriteAllText(Path.Combine(installed, "StationManager.exe"), "old");
            UpdateHelper.ExtractUpdate(package, installed);

            Assert.Equal(exe, File.ReadAllBytes(Path.Combine(installed, "StationManager.exe")));
            Assert.Equal("deep", File.ReadAllText(Path.Combine(installed, deepName)));
            Assert.True(Directory.Exists(Path.Combine(installed, "Empty")));
        }

        [Fact]
        public void FailedDownloadKeepsThePreviousPackage()
        {
            var url = "http://127.0.0.1:" + TestHttpSite.FreePort() + "/distfiles/Missing.alredor.gz";
            var package = Path.Combine(root, "Missing.alredor.gz");
            // This content must survive a download that ends in a 404.
            File.WriteAllText(package, "previous");

            using (Serve(url, null))
            {
                Assert.Throws<WebException>(() => UpdateHelper.DownloadUpdate(url, package, TimeSpan.FromSeconds(10)));
            }

            Assert.Equal("previous", File.ReadAllText(package));
        }

        [Fact]
        public void EntryOutsideTheTargetFolderIsRefused()
        {
            var work = Path.Combine(root, "work");
            Directory.CreateDirectory(work);
            File.WriteAllText(Path.Combine(root, "outside.txt"), "x");
            // -P keeps the leading ../ in the entry name, so unpacking it into target would write
            // outside that folder.
            Tar(work, "-czPf evil.alredor.gz ../outside.txt");

            Assert.Throws<InvalidDataException>(() => UpdateHelper.ExtractUpdate(Path.Combine(work, "evil.alredor.gz"), Path.Combine(work, "target")));
        }
    }
}
