using System;
using System.IO;
using System.Xml;
using SolbeVex.Common.Events;
using SolbeVex.Common.IO;
using SolbeVex.Common.Logging.Logger;

namespace SolbeVex.Common
{
    /// <summary>
    /// Watches an XML config file and hands each new content of it, and its content at start, to
    /// OnConfigReceived as an XmlReader.
    /// </summary>
    public class ConfigFileWatcher
    {
        private readonly FileWriterWatcher fileWatcher = new FileWriterWatcher();

        public ConfigFileWatcher()
        {
            fileWatcher.FileChanged += OnFileChanged;
        }

        public event Action<XmlReader> OnConfigReceived = delegate { };

        /// <summary>
        /// Path of the watched file; set it before Start.
        /// </summary>
        public string Path
        {
            get { return fileWatcher.FilePath; }
            set { fileWatcher.FilePath = value; }
        }

        public ILogger Logger
        {
            get { return fileWatcher.Logger; }
            set { fileWatcher.Logger = value; }
        }

        public void Start()
        {
            fileWatcher.Start();
        }

        public void Stop()
        {
            fileWatcher.Stop();
        }

        private void OnFileChanged(object sender, BytesEventArgs e)
        {
            using (var reader = XmlReader.Create(new MemoryStream(e.EventData)))
            {
                OnConfigReceived(reader);
            }
        }
    }
}
