namespace SolbeVex.Common.Logging.Sentry
{
    /// <summary>
    /// Which events of one mount go to Sentry: none unless Enabled, and then those of MinLevel or
    /// more severe.
    /// </summary>
    public class LogFilterConfig
    {
        public bool Enabled { get; set; }

        public LogMessageType MinLevel { get; set; }
    }
}
