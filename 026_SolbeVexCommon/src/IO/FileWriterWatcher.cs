using System;
using System.IO;
using System.Diagnostics;
using System.Threading;

using SolbeVex.Common.Events;
using SolbeVex.Common.Logging;

namespace SolbeVex.Common.IO
{
    /// <summary>
    /// FileWatcher only watches A file and provides facility to write to that file 
    /// or read from that file being watched. 
    /// </summary>
    public class FileWriterWatcher
    {
        #region Fields

        /// <summary>
        /// File change event</summary>
        public event EventHandler<BytesEventArgs> FileChanged;

        ///<summary>
        /// Maximum wait period for an operation to succeed (setting stream as well as reading)</summary>
        readonly TimeSpan MAX_RETRY_PERIOD = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Wait period between retries.  A reasonable retry rate is required to guarantee success 
        /// and also perform less input output , which creates lock on file. </summary>
        readonly TimeSpan RETRY_DELAY = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Lock object to synchronize lifespan access</summary>
        private readonly object operationLock = new object();

        /// <summary>
        /// Lock object to synchronize file read and write</summary>
        private readonly object fileLock = new object();

        /// <summary>
        /// Signal stop event during waiting to gracefully exit the thread</summary>
        readonly AutoResetEvent stopEvent = new AutoResetEvent(false);

        /// <summary>
        /// Timer to reload the watched file</summary>
        Timer reloadTimer;

        /// <summary>
        /// Timer to read, Setting up multiple timer can cause system overload.  
        /// To avoid this it is safe to Setting up single timer and keep it restarting. 
        /// File changed event makes the timer to restart and thereby preventing the 
        /// previous timer event handler to be invoked.</summary>
        Timer readTimer;

        /// <summary>
        /// Timer to write, Setting up multiple timer can cause system overload.  
        /// To avoid this it is safe to Setting up single timer and keep it restarting. 
        /// File changed event makes the timer to restart and thereby preventing the 
        /// previous timer event handler to be invoked.</summary>
        Timer writeTimer;

        /// <summary>
        /// File Watcher object.</summary>
        readonly FileSystemWatcher fileWatcher;

        /// <summary>
        /// Last read file bytes</summary>
        private byte[] lastFileBytes;

        /// <summary>
        /// File bytes to be written</summary>
        private byte[] fileBytesToWrite;

        /// <summary>
        /// Path of the file to watch</summary>
        private string filePath;

        /// <summary>
        /// Indicates that the file is being reloaded so that the duplicate handling logic can bypassed </summary>
        private bool isReloading;

        #endregion Fields - End    

        #region Constructor

        /// <summary>
        /// Initilizes the instance of FileWriterWatcher class.
        /// </summary>
        public FileWriterWatcher()
        {
            // The single-argument Timer constructor leaves each timer disabled until Change is
            // called, so nothing fires before Start or SaveFile.
            this.reloadTimer = new Timer(this.OnReloadTimerElapsed);

            this.readTimer = new Timer(this.OnReadTimerElapsed);

            this.writeTimer = new Timer(this.OnWriteTimerElapsed);

            this.fileWatcher = new FileSystemWatcher();
            this.fileWatcher.Changed += this.OnFileChanged;
            this.fileWatcher.Renamed += this.OnFileRenamed;


            // FileName catches the file being replaced through a rename, and LastWrite catches
            // in-place writes; both route to the same delayed read.
            this.fileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
            this.fileWatcher.IncludeSubdirectories = false;
            // Starting with an empty buffer means the first read of a non-empty file always
            // differs and raises FileChanged. An empty file counts as unchanged unless
            // AllowDuplicates is set.
            this.lastFileBytes = new byte[0];

            this.OperationDelay = TimeSpan.FromMilliseconds(500);
            this.ReloadPeriod = TimeSpan.FromSeconds(30);

            this.Logger = new Logging.Logger.NullLogger();
        }

        #endregion Constructor - End

        #region Properties

        /// <summary>
        /// Gets or sets the logger instance.</summary>
        public Logging.Logger.ILogger Logger { get; set; }
        /// <summary>
        /// Gets or sets the full path of the file to watch.
        /// </summary>
        public string FilePath
        {
            get { return this.filePath; }
            // Stored as an absolute path so that Path.GetDirectoryName in Start yields a real
            // folder for the watcher. A null or malformed value throws here.
            set { this.filePath = Path.GetFullPath(value); }
        }
        /// <summary>
        /// Gets a value indicating whether this Watcher instance is running</summary>
        public bool IsRunning { get; private set; }
        /// <summary>
        /// Gets or sets the delay time in ms before the configuration change is applied 
        /// after the file changed notification is fired.  This gives the writing 
        /// application time to update the file.</summary>
        public TimeSpan OperationDelay { get; set; }

        /// <summary>
        /// Gets or sets frequency at which file watcher will be reloaded.
        /// </summary>
        public TimeSpan ReloadPeriod { get; set; }

        /// <summary>
        /// Enable of disable duplicate processing of byte arrays. When enabled it may read duplicate values
        /// </summary>
        public bool AllowDuplicates { get; set; }

        #endregion Properties - End

        #region Public Methods

        /// <summary>
        /// Start the file watcher</summary>
        public void Start()
        {
            // operationLock serializes Start, Stop and the reload callback, so the watcher's Path
            // and Filter are never changed by two of them at once.
            lock (this.operationLock)
            {
                if (this.IsRunning)
                {
                    return;
                }

                this.Logger.LogMessage("Watching file " + this.FilePath);

                // Reload timer
                this.reloadTimer.Change(this.ReloadPeriod, this.ReloadPeriod);
                // The watcher observes the whole directory, and the filter limits events to this
                // one file name.
                this.fileWatcher.Filter = Path.GetFileName(this.FilePath);
                this.fileWatcher.Path = Path.GetDirectoryName(this.FilePath);
                this.fileWatcher.EnableRaisingEvents = true;

                this.IsRunning = true;

                // This read runs synchronously under operationLock. It needs IsRunning already
                // true, because the retry loop exits at once otherwise. If the file stays locked,
                // Start can block for up to MAX_RETRY_PERIOD.
                if (File.Exists(this.FilePath))
                {
                    this.OnReadTimerElapsed(null);
                }
            }
        }

        /// <summary>
        /// Stop the file watcher</summary>
        public void Stop()
        {
            lock (this.operationLock)
            {
                if (!this.IsRunning)
                {
                    return;
                }

                this.IsRunning = false;

                // A value of -1 ms is Timeout.Infinite, which disables the reload timer.
                this.reloadTimer.Change(TimeSpan.FromMilliseconds(-1), TimeSpan.FromMilliseconds(-1));
                this.fileWatcher.EnableRaisingEvents = false;

                // Wakes a read retry loop sleeping in WaitOne so that it rechecks IsRunning without
                // waiting out RETRY_DELAY. AutoResetEvent releases only one waiter.
                this.stopEvent.Set();

                this.Logger.LogMessage("Stopped watching");
            }
        }

        /// <summary>
        /// Save the changes from buffer to the watched file
        /// </summary>
        /// <param name="fileData">Binary content to be written to file</param>
        public void SaveFile(byte[] fileData)
        {
            // Only the latest buffer is kept. Each call restarts the one-shot timer, so saves made
            // within OperationDelay of each other result in one write of the last data.
            this.fileBytesToWrite = fileData;
            this.writeTimer.Change(this.OperationDelay, TimeSpan.FromMilliseconds(-1)); // Just once!
        }

        #endregion Public Methods - End

        #region Event Handlers

        /// <summary>
        /// Event fired when a file monitored by the watcher was chaged 
        /// </summary>
        void OnFileChanged(object source, FileSystemEventArgs e)
        {
            // A single save often raises several Changed events. Restarting the one-shot timer on
            // each event means a single read happens OperationDelay after the last one.
            this.readTimer.Change(this.OperationDelay, TimeSpan.FromMilliseconds(-1)); // Just once!
        }

        /// <summary>
        /// File Rename event.</summary>
        private void OnFileRenamed(object sender, RenamedEventArgs e)
        {
            this.readTimer.Change(this.OperationDelay, TimeSpan.FromMilliseconds(-1));
        }

        /// <summary>
        /// Write timer eclapsed event handler</summary>
        private void OnWriteTimerElapsed(object o)
        {
            lock (this.fileLock)
            {
                Stopwatch operationTimmer = new Stopwatch();
                operationTimmer.Start();
                // Retries roughly once per RETRY_DELAY for up to MAX_RETRY_PERIOD, which with the
                // current values is about 60 attempts over one minute. A pending save is still
                // written after Stop or when the watcher is not running.
                while (operationTimmer.Elapsed < MAX_RETRY_PERIOD)
                {
                    // OpenWrite returns null while the file is locked. A using block accepts a
                    // null resource.
                    using (FileStream tmpFile = this.OpenWrite(this.FilePath))
                    {
                        if (tmpFile != null)
                        {
                            this.WriteFile(tmpFile, this.fileBytesToWrite);
                            return;
                        }
                    }
                    this.stopEvent.WaitOne(RETRY_DELAY);
                }
            }

            // Reached only when the retry period ran out before the file could be opened.
            this.Logger.LogMessage("File {0} could not be saved", LogMessageType.Error, this.FilePath);
        }

        /// <summary>
        /// Opens the file and if writable return the stream back if not return null
        /// </summary>
        FileStream OpenWrite(string filename)
        {
            try
            {
                // File.OpenWrite opens or creates the file without truncating it, which is why
                // WriteFile sets the length.
                return File.OpenWrite(filename);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the buffer to the file unless it equals the last known content</summary>
        /// <param name="file">Opened file stream connected to the currently watched file</param>
        /// <param name="newFileBytes">Bytes to be written to file</param>
        void WriteFile(FileStream file, byte[] newFileBytes)
        {
            // Updating lastFileBytes before writing also means the Changed event caused by this
            // write reads identical bytes and raises no FileChanged, unless AllowDuplicates is
            // set.
            if (Utilities.ArraysEqual(this.lastFileBytes, newFileBytes))
            {
                return; // File didn't change
            }

            this.lastFileBytes = newFileBytes;
            // Truncates when the new content is shorter. For example, 40 bytes written over a
            // 100-byte file would otherwise leave the last 60 old bytes in place.
            file.SetLength(newFileBytes.Length);
            file.Write(newFileBytes, 0, newFileBytes.Length);
        }

        /// <summary>
        /// Read timer eclapsed event handler</summary>
        void OnReadTimerElapsed(object o)
        {
            // fileLock keeps reads and writes of this instance from overlapping, so a read never
            // sees a write from this instance half done.
            lock (this.fileLock)
            {
                Stopwatch operationTimmer = new Stopwatch();
                operationTimmer.Start();
                while (operationTimmer.Elapsed < MAX_RETRY_PERIOD && this.IsRunning)
                {
                    using (FileStream tmpFile = this.OpenRead(this.FilePath))
                    {
                        if (tmpFile != null)
                        {
                            this.ReadFile(tmpFile);
                            return;
                        }
                    }
                    this.stopEvent.WaitOne(RETRY_DELAY);
                }
            }
            this.Logger.LogMessage("File {0} could not be read", LogMessageType.Error, this.FilePath);
        }

        /// <summary>
        /// Opens the file and ifreadable return the stream back if not return null
        /// </summary>
        FileStream OpenRead(string filename)
        {
            try
            {
                return File.OpenRead(filename);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the file content into the buffer and notifies subscribers when it changed</summary>
        /// <param name="newFile">Opened file stream connected to the currently watched file</param>
        void ReadFile(FileStream newFile)
        {
            try
            {
                // Read binary content from the file into the buffer
                byte[] newFileBytes = new byte[newFile.Length];
                // The caller's using disposes the same stream again, and disposing a stream twice
                // has no further effect.
                using (newFile)
                {
                    newFile.Read(newFileBytes, 0, newFileBytes.Length);
                }

                // With AllowDuplicates every read is dispatched, except reload reads, which still
                // compare. This stops unchanged content from being re-raised every ReloadPeriod.
                if (!AllowDuplicates || isReloading)
                {
                    // Check if file did not change and quit if it did not
                    if (Utilities.ArraysEqual(this.lastFileBytes, newFileBytes))
                    {
                        return; // File didn't change
                    }
                }

                this.Logger.LogMessage("New File Detected");

                // Update the buffer
                this.lastFileBytes = newFileBytes;

                // Raise the changed event
                this.DispatchFileChanged(newFileBytes);
            }
            catch (Exception ex)
            {
                // Because DispatchFileChanged is inside this try, exceptions thrown by subscribers
                // are logged here too.
                this.Logger.LogMessage("An exception occured reading the file " + this.FilePath, LogMessageType.Error, ex);
            }
        }

        /// <summary>
        /// Reload timer event handler</summary>
        void OnReloadTimerElapsed(object state)
        {
            try
            {
                lock (this.operationLock)
                {
                    if (!this.IsRunning)
                    {
                        return;
                    }
                    // Disabling, reassigning and re-enabling restarts the watch with the current
                    // FilePath, so a changed FilePath takes effect at the next reload.
                    this.fileWatcher.EnableRaisingEvents = false;
                    this.fileWatcher.Filter = Path.GetFileName(this.FilePath);
                    this.fileWatcher.Path = Path.GetDirectoryName(this.FilePath);
                    this.fileWatcher.EnableRaisingEvents = true;

                    if (File.Exists(this.FilePath))
                    {
                        // The flag is set only for this synchronous read, forcing the duplicate
                        // comparison even when AllowDuplicates is enabled.
                        this.isReloading = true;
                        this.OnReadTimerElapsed(null);
                        this.isReloading = false;
                    }
                }
            }
            catch (Exception ex)
            {
                this.Logger.LogMessage("Could not reload file " + this.FilePath, LogMessageType.Error, ex);
            }
        }

        #endregion Event Handlers - End

        #region Helper methods

        /// <summary>
        /// Notify registered event subscribers</summary>
        private void DispatchFileChanged(byte[] fileData)
        {
            // Copying the delegate to a local keeps an unsubscribe between the null check and the
            // call from causing a NullReferenceException.
            var fileChanged = this.FileChanged;
            if (fileChanged != null)
            {
                fileChanged(this, new BytesEventArgs(fileData));
            }
        }

        #endregion Helper methods - End
    }
}
