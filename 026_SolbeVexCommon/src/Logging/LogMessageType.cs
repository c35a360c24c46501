/*
 * Severity levels for log messages, with other names mapped onto the same values.
 */
using System.ComponentModel;

namespace SolbeVex.Common.Logging
{
    public enum LogMessageType
    {
        [Description("All")]
        Undefined = 0,
        /// <summary>
        /// Implicit numbering runs from Debug 1 to Fatal 5, so severities compare by number.
        /// </summary>
        Debug,
        Information,
        Warning,
        Error,
        Fatal,

        // Other names callers use for the levels above.
        Verbose = Debug,
        FlowTrace = Debug,
        FINE = Debug,
        DEBUG = Debug,
        /// <summary>
        /// Equal values make these names interchangeable when compared.
        /// </summary>
        Info = Information,
        Informational = Information,
        Success = Information,
        INFO = Information,
        Warn = Warning,
        Important = Warning,
        WARNING = Warning,
        Exception = Error,
        Failed = Error,
        ERROR = Error,
        EXCEPTION = Error,
        Critical = Fatal,
        FATAL = Fatal
    }
}
