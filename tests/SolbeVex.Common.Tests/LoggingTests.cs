using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Appender;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Logging.Sentry;
using Xunit;

namespace SolbeVex.Common.Tests
{
    public class LoggingTests
    {
        private static string NewTempFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "logtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void ContextLoggersWriteToTheDatedLogFileAndTheConsole()
        {
            var folder = NewTempFolder();
            var fileAppender = new LogFileAppender { LogFolder = folder, PrefixFilename = "T" };
            var console = new StringWriter();
            var stdout = Console.Out;
            Console.SetOut(console);
            try
            {
                var root = new InheritedContextLogger();
                root.AddLogHandler(fileAppender);
                root.AddLogHandler(new ConsoleAppender());

                var station = root.GetLogger("Station", "s1");
                var mount = station.GetLogger();
                mount.Context["Mount"] = "m1";

                mount.LogMessage("Connection busy - {0}", LogMessageType.WARNING, "full");
                station.LogMessage("Failed in SourceConnected", LogMessageType.Exception, new InvalidOperationException("boom"));
                root.LogMessage("started");
            }
            finally
            {
                Console.SetOut(stdout);
            }

            var logFile = Path.Combine(folder, "T-Log-" + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".txt");
            string[] lines = null;
            for (var i = 0; i < 100 && (lines == null || !lines.Any(l => l.Contains("started"))); i++)
            {
                Thread.Sleep(50);
                if (File.Exists(logFile))
                    lines = File.ReadAllLines(logFile);
            }
            fileAppender.Dispose();

            Assert.NotNull(lines);
            Assert.Contains(lines, l => l.Contains("[Warning]") && l.Contains("[Module=Station Name=s1 Mount=m1] Connection busy - full"));
            Assert.Contains(lines, l => l.Contains("[Error]") && l.Contains("[Module=Station Name=s1] Failed in SourceConnected"));
            Assert.Contains(lines, l => l.Contains("System.InvalidOperationException: boom"));
            Assert.Contains(lines, l => l.Contains("[Information]") && l.EndsWith("] started") && !l.Contains("Module="));
            Assert.Equal(new[] { logFile }, fileAppender.GetFilesBetween(DateTime.Now.AddDays(-2), DateTime.Now));

            var consoleText = console.ToString();
            Assert.Contains("[Module=Station Name=s1 Mount=m1] Connection busy - full", consoleText);
            Assert.Contains("System.InvalidOperationException: boom", consoleText);
        }

        [Fact]
        public void LogFileAppenderKeepsTheThirtyNewestFilesOfItsPrefix()
        {
            var folder = NewTempFolder();
            var start = new DateTime(2020, 1, 1);
            for (var day = 0; day < 32; day++)
            {
                var file = Path.Combine(folder, "ME-Log-" + start.AddDays(day).ToString("yyyy-MM-dd") + ".txt");
                File.WriteAllText(file, "x");
                File.SetLastWriteTime(file, start.AddDays(day));
            }
            var otherPrefix = Path.Combine(folder, "MP-Log-2019-01-01.txt");
            File.WriteAllText(otherPrefix, "x");
            File.SetLastWriteTime(otherPrefix, start.AddYears(-1));

            using (new LogFileAppender { LogFolder = folder, PrefixFilename = "ME" })
            {
            }

            var kept = Directory.GetFiles(folder, "ME-Log-*.txt").Select(Path.GetFileName).OrderBy(f => f).ToList();
            Assert.Equal(30, kept.Count);
            Assert.Equal("ME-Log-2020-01-03.txt", kept.First());
            Assert.True(File.Exists(otherPrefix));
        }

        [Fact]
        public void SentryAppenderPostsOnlyFilteredEventsToTheProvisionedSentryUrl()
        {
            var port = TestHttpSite.FreePort();

            var posts = new List<string>();
            var auth = new List<string>();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var context = listener.GetContext();
                        lock (posts)
                        {
                            posts.Add(context.Request.Url.AbsolutePath + " " + new StreamReader(context.Request.InputStream).ReadToEnd());
                            auth.Add(context.Request.Headers["X-Sentry-Auth"]);
                            Monitor.PulseAll(posts);
                        }
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();

            try
            {
                var appender = new SentryAppender("MediaProxy");
                var logger = new InheritedContextLogger();
                logger.AddLogHandler(appender);
                var mount1 = logger.GetLogger("MountPoint");
                mount1.Context["Mount"] = "m1";
                var mount2 = logger.GetLogger("MountPoint");
                mount2.Context["Mount"] = "m2";

                // No settings yet: nothing is sent.
                logger.LogMessage("before settings", LogMessageType.Fatal);

                // The settings travel from the Station Manager to the add-ins as text.
                var serializer = new SentryConfigSerializer();
                Assert.Null(serializer.Deserialize(null));
                appender.FilterSettings = serializer.Deserialize(serializer.Serialize(new SentryConfig
                {
                    SentryUrl = "http://pub:sec@127.0.0.1:" + port + "/7",
                    MountFilters = new Dictionary<string, LogFilterConfig>
                    {
                        { "m1", new LogFilterConfig { Enabled = true, MinLevel = LogMessageType.Warning } },
                        { "m2", new LogFilterConfig { Enabled = false, MinLevel = LogMessageType.Debug } }
                    }
                }));

                mount1.LogMessage("m1 info", LogMessageType.Info);
                mount2.LogMessage("m2 fatal", LogMessageType.FATAL);
                logger.LogMessage("core warning", LogMessageType.Warning);
                mount1.LogMessage("m1 \"warning\"", LogMessageType.Warn);
                logger.LogMessage("core error", LogMessageType.ERROR);

                lock (posts)
                {
                    var deadline = DateTime.Now.AddSeconds(10);
                    while (posts.Count < 2 && DateTime.Now < deadline)
                        Monitor.Wait(posts, 200);
                    Monitor.Wait(posts, 500);

                    Assert.Equal(2, posts.Count);
                    Assert.All(posts, p => Assert.StartsWith("/api/7/store/ {", p));
                    Assert.Contains(posts, p => p.Contains("\"message\":\"m1 \\\"warning\\\"\"") && p.Contains("\"level\":\"warning\"") && p.Contains("\"Mount\":\"m1\""));
                    Assert.Contains(posts, p => p.Contains("\"message\":\"core error\"") && p.Contains("\"level\":\"error\"") && p.Contains("\"logger\":\"MediaProxy\""));
                    Assert.All(auth, a => Assert.Contains("sentry_key=pub", a));
                }
            }
            finally
            {
                listener.Close();
            }
        }
    }
}
