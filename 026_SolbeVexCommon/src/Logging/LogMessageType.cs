using System.ComponentModel;

namespace SolbeVex.Common.Logging
{
    /// <summary>
    /// Severity levels, ordered from least to most severe.
    /// </summary>
    public enum LogMessageType
    {
        /// <summary>
        /// Zero stands for every severity, as its description says.
        /// </summary>
        [Description("All")]
        Undefined = 0,
        Debug,
        Information,
        Warning,
        Error,
        Fatal
    }
}
