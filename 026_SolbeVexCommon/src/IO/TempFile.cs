using System;
using System.IO;

namespace SolbeVex.Common.IO
{
    /// <summary>
    /// An object that represents a physical temp file and implements the
    /// <c>IDisposable</c> to aid the deterministic deletion of the file.
    /// </summary>
    public class TempFile : IDisposable
    {
        /// <summary>
        /// Guards against deleting twice, which matters if Path was reassigned to another file in
        /// between.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Create a new physical temp file.
        /// </summary>
        public TempFile()
        {
            // GetTempFileName creates an empty file on disk at once and throws if no unique name
            // is left.
            Path = System.IO.Path.GetTempFileName();
        }

        /// <summary>
        /// The fully qualified path to the temp file.
        /// </summary>
        public String Path { get; set; }

        /// <summary>
        /// Cleans up any resources held by the <c>TempFile</c> by deleting
        /// the temp file.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;

            disposed = true;
            // Errors are swallowed, so a locked file can remain and nothing reports it.
            try
            {
                File.Delete(Path);
            }
            catch (Exception)
            { }
        }
    }

}
