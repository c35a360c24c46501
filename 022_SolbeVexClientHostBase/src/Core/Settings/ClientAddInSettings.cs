/*
 * Identifies one add-in by GUID, name and exact version; IsAdministrator is a function, so its
 * value is read only when it is called.
 */
using System;

namespace SolbeVex.Client.HostBase.Core.Settings
{
    public class ClientAddInSettings
    {
        public Guid AddInGuid { get; set; }
        public string AddInName { get; set; }
        public Version AddInVersion { get; set; }
        public Uri DownloadUri { get; set; }
        public Func<bool> IsAdministrator { get; set; }
    }
}
