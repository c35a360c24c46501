using System;
using System.IO;

namespace SolbeVex.Common.IO
{
    /// <summary>
    /// Two function classe helpful for working with FileStreams
    /// </summary>
    public sealed class BinWriter : IDisposable
    {
        private BinaryWriter writer;
        private Stream fileStream;
        private bool disposed;
        private byte[] dataInBuffer;

        /// <summary>
        /// Create new instance of BinWriter</summary>
        /// <param name="p_fileNameAndPath">File system path of file where binary data will be written to</param>
        public BinWriter(string p_fileNameAndPath) : this(Path.GetDirectoryName(p_fileNameAndPath), Path.GetFileName(p_fileNameAndPath))
        {
        }

        /// <summary>
        /// Initializes a new instance of the BinWriter class</summary>
        /// <param name="directoryName">Directory name to use</param>
        /// <param name="fileNameWithExtension">File name with extension</param>
        public BinWriter(string directoryName, string fileNameWithExtension) : this(directoryName, fileNameWithExtension, false)
        {
        }

        /// <summary>
        /// Initializes a new instance of the BinWriter class</summary>
        /// <param name="directoryName">Directory name to use</param>
        /// <param name="fileNameWithExtension">File name with extension</param>
        /// <param name="beginWithTimestamp">Alaways add a timestamp in the beginning</param>
        public BinWriter(string directoryName, string fileNameWithExtension, bool beginWithTimestamp)
        {
            try
            {
                string extenstion = Path.GetExtension(fileNameWithExtension);

                // Create if not exist ;-)
                if (!string.IsNullOrEmpty(directoryName) && !Directory.Exists(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                }

                // Create stream
                string p_fileNameAndPath = string.IsNullOrEmpty(directoryName) ? fileNameWithExtension : directoryName + "\\" + fileNameWithExtension;
                // The name gets "-" plus the current DateTime.Ticks before the extension, e.g.
                // "data.bin" becomes "data-<ticks>.bin". With no extension, the ticks go at the
                // end.
                if (File.Exists(p_fileNameAndPath) | beginWithTimestamp)
                {
                    p_fileNameAndPath = p_fileNameAndPath.Substring(0, p_fileNameAndPath.Length - extenstion.Length) + "-" + DateTime.Now.Ticks + extenstion;
                }

                // OpenOrCreate does not truncate, so a file reached under an existing name would
                // be overwritten from the start without being shortened.
                this.fileStream = new FileStream(p_fileNameAndPath, FileMode.OpenOrCreate, FileAccess.Write);
            }
            catch (Exception)
            {
                // Closes the stream if it was opened before the failure, then rethrows with the
                // original stack trace.
                Cleanup();
                throw;
            }
        }

        /// <summary>
        /// Finalizes the instance of BinWriter class</summary>
        ~BinWriter()
        {
            // The finalizer passes false, so it only marks the instance disposed and leaves the
            // stream to its own finalizer.
            Dispose(false);
        }

        #region IDisposable Members

        /// <summary>
        /// Dispose this instance of BinWriter</summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose 
        /// </summary>
        /// <param name="disposing">True when called from Dispose, false when called from the finalizer</param>
        public void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    Cleanup();
                }
            }
            this.disposed = true;
        }

        #endregion

        /// <summary>
        /// Writes complete buffer to file</summary>
        public void Write(byte[] buffer)
        {
            this.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Writes buffer to file, with offset and count</summary>
        public void Write(byte[] buffer, int index, int count)
        {
            // Every call wraps the same stream in a new BinaryWriter. Cleanup closes only the
            // writer from the most recent call.
            this.writer = new BinaryWriter(this.fileStream);
            this.writer.Write(buffer, index, count);
            // Flushing on every call puts the bytes into the file stream at once, so written data
            // does not depend on Close being called.
            this.writer.Flush();
        }

        /// <summary>
        /// Write the data pass into the file. It is also possible to always append a timestamp to every file</summary>
        /// <param name="dataToWrite">Data to write to the file</param>
        /// <param name="directoryName">Directory of the file name to use</param>
        /// <param name="fileNameWithExtension">File name with extension to use</param>
        /// <param name="alwaysWithTimestamp">Always append the timestamp to the filename</param>
        public static void Write(byte[] dataToWrite, string directoryName, string fileNameWithExtension, bool alwaysWithTimestamp)
        {
            BinWriter binWriter = new BinWriter(directoryName, fileNameWithExtension, alwaysWithTimestamp);

            binWriter.Write(dataToWrite);
            binWriter.Close();
        }

        /// <summary>
        /// Close BinWriter instance and disposes all resources being used</summary>
        public void Close()
        {
            Cleanup();
        }

        /// <summary> 
        /// Delegate Method. Notifies that data has arrived to be written</summary>
        public void DataArrived(object sender, byte[] data)
        {
            // Matches an (object, byte[]) handler signature, so an instance can be attached
            // directly to a data source event.
            this.dataInBuffer = data;
            this.Write(this.dataInBuffer);
        }

        /// <summary>
        /// Dispose all resources</summary>
        private void Cleanup()
        {
            if (this.writer != null)
            {
                this.writer.Flush();
                // Closing the BinaryWriter also closes the underlying stream, and the later Close
                // on fileStream has no further effect.
                this.writer.Close();
                this.writer = null;
            }
            if (this.fileStream != null)
            {
                this.fileStream.Close();
                this.fileStream = null;
            }
        }
    }
}
