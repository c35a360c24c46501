using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Mime;
using System.Text;
using System.Threading;
using SolbeVex.Common.IO.Streams;
using SolbeVex.Common.Logging.Logger;
using LogMessageType = SolbeVex.Common.Logging.LogMessageType;

// ReSharper disable once CheckNamespace
namespace SolbeVex.Common.Network
{
    /// <summary>
    /// Files updater.  Will duplicate a file from a url to a directory, and continue monitoring it until its stopped or disposed.     
    /// </summary>
    public class FileUpdater : IDisposable
    {
        /// <summary>
        /// Null until Start is called; Update before Start throws NullReferenceException.
        /// </summary>
        private Timer fetchTimer;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileUpdater"/> class.
        /// </summary>
        public FileUpdater()
        {
            // set polling period now
            PollingPeriod = TimeSpan.FromSeconds(30);

            // set logger now
            Logger = new NullLogger();
        }

        /// <summary>
        /// Dispose this instance.
        /// </summary>
        public void Dispose()
        {
            // Dispose does not null the field, so Start after Stop creates a fresh timer, but
            // Update after Stop calls a disposed timer.
            if (fetchTimer == null)
                return;

            fetchTimer.Dispose();
        }

        /// <summary>
        /// Gets the logger.
        /// </summary>
        /// <value>
        /// The logger.
        /// </value>
        public ILogger Logger { get; set; }

        /// <summary>
        /// Gets the download path.  The file retrieved from the url is saved to this path.
        /// </summary>
        /// <value>
        /// The file path.
        /// </value>
        public string DownloadPath { get; set; }

        /// <summary>
        /// Gets the polling period.
        /// </summary>
        /// <value>
        /// The polling period.
        /// </value>
        public TimeSpan PollingPeriod { get; set; }

        /// <summary>
        /// Gets the URL.
        /// </summary>
        /// <value>
        /// The URL.
        /// </value>
        public Uri Url { get; set; }


        /// <summary>
        /// Starts this instance, beginning the retrieval process.
        /// </summary>
        public void Start()
        {
            // create timer to refresh the file
            fetchTimer = new Timer(GetFileFromUrl, null, TimeSpan.Zero, PollingPeriod);
        }

        /// <summary>
        /// Updates this instance. Doesn't wait until time is out.  Force
        /// </summary>
        public void Update()
        {
            // A zero due time fetches right away and then resumes the normal period from that
            // point.
            fetchTimer.Change(TimeSpan.Zero, PollingPeriod);
        }

        /// <summary>
        /// Stops this instance, cancelling the retrieval process loop.
        /// </summary>
        public void Stop()
        {
            Dispose();
        }

        // downloads file at url into description path
        private void GetFileFromUrl(object unused)
        {
            try
            {
                // download url and stream
                var request = WebRequest.Create(Url);
                // Sets a content type even though a GET sends no body.
                request.ContentType = new ContentType(MediaTypeNames.Text.Xml) {CharSet = Encoding.UTF8.BodyName}.ToString();
                request.Method = "GET";
                // With the default 30 s period this gives a 10 s timeout, so a request normally
                // ends well before the next tick. Calls can still overlap if the stream copy runs
                // longer.
                request.Timeout = (int) PollingPeriod.TotalMilliseconds/3;

                // The response is never disposed; only its stream is closed.
                using (var stream = ((HttpWebResponse) request.GetResponse()).GetResponseStream())
                {
                    // FileMode.Create truncates the old copy before any bytes are written, so a
                    // failure partway through leaves a partial file. FileShare.Read lets readers
                    // open the file during the write.
                    using (var fileStream = File.Open(DownloadPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                    {
                        // copy stream to file
                        StreamExtension.CopyTo(stream, fileStream);
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed so the timer keeps polling.
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "FileUpdater: Exception occurred trying to get a file from URL. | url: {0} | file: {1}",
                                 Url, DownloadPath), LogMessageType.Error, e);
            }
        }
    }
}
