using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.IO;
using System.Threading;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;

namespace SolbeVex.Common.Network
{
    /// <summary>
    /// Queues downloads and runs at most LIMIT of them at once on one job thread; every list access
    /// is guarded by jobLock.
    /// </summary>
    public class DownloadHandler<TItem> : IDownloadHandler<TItem>
    {
        private class DownloadableItem<T>
        {
            public T Item { get; set; }
            public WebClient WebClient { get; set; }
            public Uri DownloadUrl { get; set; }
            public string DownloadPath { get; set; }
            public string DownloadTempPath { get; set; }
            public DateTime DownloadDate { get; set; }
        }

        // limit for simultaneous downloads
        private const int LIMIT = 10;

        // event fired when an item starts downloading
        public event EventHandler<DownloadItemEventArgs<TItem>> ItemDownloadStarted = delegate { };

        // event fired when an item is downloaded
        public event EventHandler<DownloadItemEventArgs<TItem>> ItemDownloaded = delegate { };

        // event fired when an item fails to download
        public event EventHandler<DownloadItemEventArgs<TItem>> ItemDownloadFailed = delegate { };


        private readonly object jobLock = new object();
        private readonly List<DownloadableItem<TItem>> downloadingItems = new List<DownloadableItem<TItem>>();
        private readonly List<DownloadableItem<TItem>> queuedItems = new List<DownloadableItem<TItem>>();

        /// <summary>
        /// Defaults to the item itself, so duplicate detection and lookups use the item's own
        /// Equals until a key accessor is set.
        /// </summary>
        private Func<TItem, object> itemKeyAccessor = i => i;

        public DownloadHandler()
        {
            Logger = new NullLogger();
        }

        public ILogger Logger { get; set; }

        public void SetItemKeyAccessor(Func<TItem, object> itemKeyAccessor)
        {
            this.itemKeyAccessor = itemKeyAccessor;
        }

        public bool IsDownloading(object key)
        {
            lock (jobLock)
            {
                // Only in-flight items count here; an item still waiting in the queue returns
                // false.
                return downloadingItems.Any(i => itemKeyAccessor(i.Item).Equals(key));
            }
        }

        /// <summary>
        /// Returns default(TItem) when the key is neither downloading nor queued.
        /// </summary>
        public TItem GetItem(object key)
        {
            lock (jobLock)
            {
                var item = downloadingItems.FirstOrDefault(i => itemKeyAccessor(i.Item).Equals(key));
                if (item != null)
                    return item.Item;

                item = queuedItems.FirstOrDefault(i => itemKeyAccessor(i.Item).Equals(key));
                return item != null ? item.Item : default(TItem);
            }
        }

        /// <summary>
        /// Cancel an item's downloading
        /// </summary>
        /// <param name="key"></param>
        public void Cancel(object key)
        {
            lock (jobLock)
            {
                var item = downloadingItems.FirstOrDefault(i => itemKeyAccessor(i.Item).Equals(key));
                if (item != null)
                {
                    // The completion handler still runs after CancelAsync, with Cancelled set, so
                    // ItemDownloadFailed is raised and the temp file is deleted there.
                    item.WebClient.CancelAsync();
                    // RemoveItem takes jobLock again; that is allowed because C# locks are
                    // reentrant on the same thread.
                    RemoveItem(item);

                    return;
                }
                
                item = queuedItems.FirstOrDefault(i => itemKeyAccessor(i.Item).Equals(key));
                if (item != null)
                {
                    queuedItems.Remove(item);
                }
            }
        }

        /// <summary>
        /// Add an item to be downloaded
        /// </summary>
        /// <param name="item"></param>
        public void Add(TItem item, Uri remoteUrl, string localPath)
        {
            lock (jobLock)
            {
                // Duplicates are checked against the queue only, so an item already downloading
                // can be added again.
                if (queuedItems.Any(c => itemKeyAccessor(c.Item).Equals(itemKeyAccessor(item))))
                {
                    return;
                }

                // An empty queue means no job thread is running, because JobLoop exits once the
                // queue drains. Starting one here before the add is safe, since the new thread
                // blocks on jobLock until this method releases it.
                if (queuedItems.Count == 0)
                {
                    // start job thread
                    var thread = new Thread(JobLoop);
                    thread.Start();
                }

                queuedItems.Add(new DownloadableItem<TItem>() { Item = item, DownloadUrl = remoteUrl, DownloadPath = localPath });

                // Pulse wakes only a thread that is already in Monitor.Wait; a newly started
                // thread finds the item when it gets the lock.
                Monitor.Pulse(jobLock); // will pulse the job loop which is waiting
            }
        }

        /// <summary>
        /// Main thread to process adding items into download
        /// </summary>
        private void JobLoop()
        {
            lock (jobLock)
            {
                // The thread ends when the queue is empty even if downloads are still running, and
                // Add starts a new one later.
                while (queuedItems.Count > 0)
                {
                    // Loop while queue is populated

                    if (downloadingItems.Count < LIMIT)
                    {
                        // start a download if the number of download is underneath the limit

                        var first = queuedItems[0];
                        queuedItems.RemoveAt(0);

                        StartDownloading(first);
                        continue;
                    }

                    // Wait is reached only when the limit is full. The loop moves on only when
                    // a pulse comes from Add or RemoveItem.
                    Monitor.Wait(jobLock);
                    // wait until something changes
                    //    (a new item is added to queue or an item is downloaded)
                    // will automatically lock back when pulse is received
                }
            }
        }
        /// <summary>
        /// Start an item's downloading
        /// </summary>
        /// <param name="item"></param>
        private void StartDownloading(DownloadableItem<TItem> item)
        {
            // Runs under jobLock on the job thread, so adding to downloadingItems is serialized
            // with the other list accesses.
            item.DownloadDate = DateTime.UtcNow;
            item.WebClient = new WebClient();
            item.DownloadTempPath = Path.GetTempFileName();
            downloadingItems.Add(item);

            item.WebClient.DownloadFileCompleted += OnDownloadFileCompleted;
            // Handlers run on the job thread while jobLock is held, so they must not block waiting
            // on another thread that needs this handler.
            ItemDownloadStarted(this, new DownloadItemEventArgs<TItem>(item.Item, item.DownloadDate, item.DownloadUrl, item.DownloadPath));
           
            // The item is passed as user state so the completion handler can recover it from
            // e.UserState.
            item.WebClient.DownloadFileAsync(item.DownloadUrl, item.DownloadTempPath, item); // do not need an await, async is handled
        }

        /// <summary>
        /// Remove item from downloading List
        /// </summary>
        /// <param name="item"></param>
        private void RemoveItem(DownloadableItem<TItem> item)
        {
            lock (jobLock)
            {
                downloadingItems.Remove(item);
                item.WebClient.Dispose();

                // Frees a slot, so the waiting job loop can start the next queued item.
                Monitor.Pulse(jobLock);
            }
        }

        /// <summary>
        /// Downloaded file from url into temporary directory.  Copy it to its local path.
        /// 
        /// fire event when downloaded is successful
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Runs on a WebClient callback thread, not the job thread.
            var item = (DownloadableItem<TItem>) e.UserState;
            
            try
            {
                // A cancelled or failed transfer can still leave a temp file, so the Cancelled and
                // Error checks are both needed.
                if (!e.Cancelled && e.Error == null && File.Exists(item.DownloadTempPath))
                {
                    // move from temp to default location

                    string directory = Path.GetDirectoryName(item.DownloadPath);
                    if (!Directory.Exists(directory))
                    {
                        // create directory if it does not exit
                        Directory.CreateDirectory(directory);
                    }

                    // Copies the file and then deletes the temp file in finally, rather than
                    // moving it; overwrite replaces any earlier copy at the target path.
                    File.Copy(item.DownloadTempPath, item.DownloadPath, true);

                    ItemDownloaded(this, new DownloadItemEventArgs<TItem>(item.Item, item.DownloadDate, item.DownloadUrl, item.DownloadPath));
                }
                else
                {
                    ItemDownloadFailed(this,
                        new DownloadItemEventArgs<TItem>(item.Item, item.DownloadDate, item.DownloadUrl, item.DownloadPath, e.Error));
                }
            }
            catch (Exception ex)
            {
                Logger.LogMessage("An error occurred after file was downloaded.", LogMessageType.Error, ex);

                // e.Error is usually null on this path, so the exception caught here does not
                // reach the handlers.
                ItemDownloadFailed(this, new DownloadItemEventArgs<TItem>(item.Item, item.DownloadDate, item.DownloadUrl, item.DownloadPath, e.Error));
            }
            finally
            {
                // Runs even if a handler threw, so the slot is always released and the temp file
                // deleted.
                RemoveItem(item);

                File.Delete(item.DownloadTempPath);
            }
        }
    }
}
