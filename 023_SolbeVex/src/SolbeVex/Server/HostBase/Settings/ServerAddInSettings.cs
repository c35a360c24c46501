using System;

namespace SolbeVex.Server.HostBase.Settings
{
    /// <summary>
    /// Settings for a server add-in
    /// </summary>
    public class ServerAddInSettings
    {
        /// <summary>
        /// Unique identifier
        /// </summary>
        public Guid Id { get; set; }
        
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { get; set; }
        
        /// <summary>
        /// Version of the add-in.
        /// </summary>
        public Version Version { get; set; }
        
        /// <summary>
        /// Uri representing where the add-in is stored
        /// </summary>
        public Uri DownloadUri { get; set; }

        /// <summary>
        /// Storage directory
        /// </summary>
        public string StorageDirectory { get; set; }
    }
}
