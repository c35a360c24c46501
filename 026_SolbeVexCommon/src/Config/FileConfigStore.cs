/*
 * Adapts a FileWriterWatcher to the IConfigStore contract. Start and Stop forward to the watcher,
 * and Update saves the given bytes through it. Each file-change report from the watcher is
 * re-raised as this store's Changed event, with the same arguments. The subscription is made in
 * the constructor and is never removed.
 */
using System;

using SolbeVex.Common.Events;
using SolbeVex.Common.IO;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;

namespace SolbeVex.Common.Config
{
    public class FileConfigStore : IConfigStore
    {
        public event EventHandler<BytesEventArgs> Changed;

        /// <summary>
        /// The default name only appears in the creation log message.
        /// </summary>
        public FileConfigStore(FileWriterWatcher fileWriterWatcher, ILogger logger)
            : this("FileConfigStore", fileWriterWatcher, logger)
        {

        }

        public FileConfigStore(string name, FileWriterWatcher fileWriterWatcher, ILogger logger)
        {
            logger.LogMessage(string.Format("{0}: Creating FileConfigStore using file {1}", name, fileWriterWatcher.FilePath), LogMessageType.Information);
            fileWatcher = fileWriterWatcher;

            fileWatcher.FileChanged += OnFileChanged;
        }

        #region IConfigStore Members

        public void Start()
        {
            fileWatcher.Start();
        }

        public void Stop()
        {
            fileWatcher.Stop();
        }

        public void Update(byte[] data)
        {
            fileWatcher.SaveFile(data);
        } 
        #endregion

        private void OnFileChanged(object sender, BytesEventArgs e)
        {
            // Copying to a local means a handler removed between the null check and the call
            // cannot cause a null invocation.
            var handler = Changed;
            if (handler != null)
                handler(this, e);
        }

        private readonly FileWriterWatcher fileWatcher;
    }
}
