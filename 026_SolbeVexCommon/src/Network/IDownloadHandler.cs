using SolbeVex.Common.Logging.Logger;
using System;
using System.Linq;

namespace SolbeVex.Common.Network
{
    ///<summary>Generic download request handler</summary>
    ///<typeparam name="TItem">The type of the items downloaded</typeparam>
    public interface IDownloadHandler<TItem>
    {
        ///<summary>Event raised when a download has started</summary>
        event EventHandler<DownloadItemEventArgs<TItem>> ItemDownloadStarted;

        ///<summary>Event raised when a download has successfully completed</summary>
        event EventHandler<DownloadItemEventArgs<TItem>> ItemDownloaded;

        ///<summary>Event raised when a download has failed</summary>
        event EventHandler<DownloadItemEventArgs<TItem>> ItemDownloadFailed;

        ///<summary>Gets or sets the logger</summary>
        ILogger Logger { get; set; }

        ///<summary>Set key accessor for downloading item</summary>
        void SetItemKeyAccessor(Func<TItem, object> itemKeyAccessor);

        ///<summary>Check if item is being downloaded</summary>
        ///<param name="key">The item's key</param>
        ///<returns>Whether the item is being downloaded</returns>
        bool IsDownloading(object key);

        ///<summary>Get item from key</summary>
        ///<param name="key">The item's key</param>
        ///<returns>The corresponding item</returns>
        TItem GetItem(object key);

        ///<summary>Cancel downloading</summary>
        ///<param name="key">The item's key</param>
        void Cancel(object key);

        ///<summary>Add item to download</summary>
        ///<param name="item">The item to download</param>
        ///<param name="remoteUrl">The remote url of the item</param>
        ///<param name="localPath">The local path to download the item</param>
        void Add(TItem item, Uri remoteUrl, string localPath);
    }
}
