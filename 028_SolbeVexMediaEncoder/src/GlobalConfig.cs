namespace SolbeVex.MediaEncoder
{
    using System;

    public static class GlobalConfig
    {
        /// <summary>
        /// Used as the add-in attribute version, so it must be a compile-time constant in a form
        /// that System.Version can parse.
        /// </summary>
        public const string ADDIN_VERSION = "4.4.9";

        /// <summary>
        /// Heartbeat interval: 2 × 60 × 1000 = 120000 ms.
        /// </summary>
        public static int QosStatusInterval = 2 * 60 * 1000; // 2 minutes in milliseconds
        public static int QosIntervalMs = 5 * 1000;
        public static int QosMountPointCheckMs = 5 * 1000; // Monitor mount points status for down stream errors.
        public static TimeSpan WcfOpenTimeout = TimeSpan.FromMilliseconds(30000); // 30 seconds
        public static TimeSpan WcfCloseTimeout = TimeSpan.FromMilliseconds(30000); // 30 seconds
        public static TimeSpan WcfSendTimeout = TimeSpan.FromMilliseconds(30000); // 30 seconds
        /// <summary>
        /// TimeSpan.MaxValue means an idle WCF channel is never timed out on receive.
        /// </summary>
        public static TimeSpan WcfReceiveTimeout = TimeSpan.MaxValue; // none
        public static int WcfMaxConnections = 10000; // 10,000 concurrent connections
    }
}
