using System;
using System.IO;
using System.Linq;
using System.Threading;
using SolbeVex.Common.Events;
using SolbeVex.Common.IO;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;

namespace SolbeVex.Common.Config
{
    /// <summary>
    /// Config store that polls a URL and keeps the last document it got in a local file, so the
    /// config is at hand at start even when the server cannot be reached. Changed is raised for
    /// the file's content at start, for each download that differs from the data before it, and
    /// for changes made to the file from outside.
    /// </summary>
    public class WebConfigStore : IConfigStore
    {
        public event EventHandler<BytesEventArgs> Changed;

        private readonly string name;
        private readonly FileWriterWatcher fileWatcher;
        private readonly TimeSpan pollPeriod;
        private readonly TimeSpan downloadTimeout;
        private readonly ILogger logger;
        private readonly Timer pollTimer;
        private readonly object dataLock = new object();
        private byte[] lastData;
        private Uri url;
        private bool isRunning;

        public WebConfigStore(string name, FileWriterWatcher fileWriterWatcher, TimeSpan pollPeriod, TimeSpan downloadTimeout, ILogger logger)
        {
            logger.LogMessage(string.Format("{0}: Creating WebConfigStore using file {1}", name, fileWriterWatcher.FilePath), LogMessageType.Information);
            this.name = name;
            this.pollPeriod = pollPeriod;
            this.downloadTimeout = downloadTimeout;
            this.logger = logger;

            fileWatcher = fileWriterWatcher;
            fileWatcher.FileChanged += OnFileChanged;
            pollTimer = new Timer(OnPollTimerElapsed);
        }

        /// <summary>
        /// The address polled; a new address is fetched at once when the store runs.
        /// </summary>
        public Uri Url
        {
            get { return url; }
            set
            {
                url = value;
                if (isRunning)
                {
                    pollTimer.Change(TimeSpan.Zero, pollPeriod);
                }
            }
        }

        #region IConfigStore Members

        public void Start()
        {
            isRunning = true;
            fileWatcher.Start();
            pollTimer.Change(TimeSpan.Zero, pollPeriod);
        }

        public void Stop()
        {
            isRunning = false;
            pollTimer.Change(Timeout.Infinite, Timeout.Infinite);
            fileWatcher.Stop();
        }

        public void Update(byte[] data)
        {
            fileWatcher.SaveFile(data);
        }

        #endregion

        private void OnPollTimerElapsed(object state)
        {
            var address = url;
            if (address == null)
            {
                return;
            }

            byte[] data;
            try
            {
                using (var stream = new MemoryStream())
                {
                    DownloadHelper.DownloadStream(address.ToString(), stream, downloadTimeout);
                    data = stream.ToArray();
                }
            }
            catch (Exception e)
            {
                logger.LogMessage(string.Format("{0}: Could not download {1}", name, address), LogMessageType.Warning, e);
                return;
            }

            if (!SetData(data))
            {
                return;
            }

            fileWatcher.SaveFile(data);
            RaiseChanged(data);
        }

        private void OnFileChanged(object sender, BytesEventArgs e)
        {
            if (SetData(e.EventData))
            {
                RaiseChanged(e.EventData);
            }
        }

        /// <summary>
        /// Keeps data as the latest and tells whether it differs from the data before it.
        /// </summary>
        private bool SetData(byte[] data)
        {
            lock (dataLock)
            {
                if (lastData != null && lastData.SequenceEqual(data))
                {
                    return false;
                }
                lastData = data;
                return true;
            }
        }

        private void RaiseChanged(byte[] data)
        {
            var handler = Changed;
            if (handler == null)
            {
                return;
            }

            try
            {
                handler(this, new BytesEventArgs(data));
            }
            catch (Exception e)
            {
                logger.LogMessage(string.Format("{0}: Error applying the downloaded config", name), LogMessageType.Error, e);
            }
        }
    }
}
