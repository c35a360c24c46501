/*
 * Settings holder with a Sentry URL, a string-keyed map of LogFilterConfig entries, and the fixed
 * name "SentryConfig".
 */
using System.Collections.Generic;

namespace SolbeVex.Common.Logging.Sentry {
    public class SentryConfig {
        public const string SentryConfigName = "SentryConfig";
        public string SentryUrl { get; set; }

        public Dictionary<string, LogFilterConfig> MountFilters { get; set; }
    }
}
