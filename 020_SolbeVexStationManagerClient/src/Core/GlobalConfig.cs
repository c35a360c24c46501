using System;
using System.Windows;

namespace SolbeVex.StationManagerClient.Core
{
    public static class GlobalConfig
    {
        /// <summary>
        /// Both folders are null until startup code assigns them.
        /// </summary>
        public static string AppDir { get; set; }

        public static string CommonDir { get; set; }

        /// <summary>
        /// Timeout for how long we should wait for a download to take
        /// </summary>
        public static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Current version if EULA.
        /// Update this value to indicate to users that they need to re-agree the EULA
        /// </summary>
        public static readonly Version EulaVersion = new Version(4, 0);

        /// <summary>
        /// Starts with a backslash so it can be appended directly to a base folder path.
        /// </summary>
        public const string StationManagerClientDir = "\\SolbeVex\\StationManager";
        public const string StationManagerAdminHelper = "StationManagerAdminHelper.exe";
    }
}
