/*
 * Event data for one download item: the item, a date, its source URL, its local path and an
 * optional exception.
 */
using System;

namespace SolbeVex.Common.Network
{
    public class DownloadItemEventArgs<T> : EventArgs
    {
        /// <summary>
        /// Chains to the five-argument constructor, passing null for Exception.
        /// </summary>
        public DownloadItemEventArgs(T item, DateTime downloadDate, Uri downloadUrl, string localPath)
            : this(item, downloadDate, downloadUrl, localPath, null) { }

        public DownloadItemEventArgs(T item, DateTime downloadDate, Uri downloadUrl, string localPath, Exception exception)
        {
            Item = item;
            DownloadDate = downloadDate;
            DownloadUrl = downloadUrl;
            LocalPath = localPath;
            Exception = exception;
        }

        public T Item { get; private set; }

        public DateTime DownloadDate { get; private set; }
        public Uri DownloadUrl { get; private set; }
        /// <summary>
        /// Unlike the other properties, LocalPath has a public setter, so a handler can replace it
        /// after construction.
        /// </summary>
        public string LocalPath { get; set; }
        public Exception Exception { get; private set; }
    }
}
