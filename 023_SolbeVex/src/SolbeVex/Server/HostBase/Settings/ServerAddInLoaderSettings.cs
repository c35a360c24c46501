using System;

namespace SolbeVex.Server.HostBase.Settings
{
    /// <summary>
    /// Loader settings of the server add-in
    /// </summary>
    public class ServerAddInLoaderSettings
    {
        /// <summary>
        /// Unique identifier of the host instance
        /// </summary>
        public Guid HostId { get; set; }

        /// <summary>
        /// Indicates whether add-ins will be loaded as a separate process or not.
        /// </summary>
        public bool LoadAsProcess { get; set; }

        /// <summary>
        /// Path to add-ins base directory
        /// </summary>
        public string AddInsBasePath { get; set; }
        
        /// <summary>
        /// Path to add-ins cache directory
        /// </summary>
        public string AddInsCachePath { get; set; }
        
        /// <summary>
        /// Path to add-ins data directory
        /// </summary>
        public string AddInsDataPath { get; set; }

        /// <summary>
        /// Gets or sets the download timeout.
        /// </summary>
        public TimeSpan DownloadTimeout { get; set; }

        /// <summary>
        /// Gets or sets the problem timeout.
        /// </summary>
        public TimeSpan ProblemTimeout { get; set; }

        /// <summary>
        /// Gets or sets the error timeout.
        /// </summary>
        public TimeSpan ErrorTimeout { get; set; }
    }
}
