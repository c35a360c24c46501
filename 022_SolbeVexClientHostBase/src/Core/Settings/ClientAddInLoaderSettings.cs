/*
 * Loader paths: AddInsBasePath holds the add-in store and extracted add-ins, and AddInsCachePath
 * receives downloads.
 */
using System;

namespace SolbeVex.Client.HostBase.Core.Settings
{
    public class ClientAddInLoaderSettings
    {
        public string AddInsBasePath { get; set; }
        public string AddInsCachePath { get; set; }
        public TimeSpan DownloadTimeout { get; set; }
    }
}
