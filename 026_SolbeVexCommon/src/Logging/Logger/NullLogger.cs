using System;
using SolbeVex.Common.Logging.Appender;

namespace SolbeVex.Common.Logging.Logger
{
    /// <summary>
    /// A logger that drops every message; the default until a real logger is assigned.
    /// </summary>
    public class NullLogger : ILogger
    {
        public NullLogger()
        {
            // Context is never null, so callers can read it without a check.
            Context = new LogContext(null);
        }

        public LogContext Context { get; private set; }

        /// <summary>
        /// Every GetLogger returns this instance, so derived loggers drop messages too.
        /// </summary>
        public ILogger GetLogger() { return this; }
        public ILogger GetLogger(string moduleType) { return this; }
        public ILogger GetLogger(string moduleType, string moduleName) { return this; }
        public ILogger GetLogger(object target) { return this; }

        public void AddLogHandler(ILogHandler handler) {}
        public void RemoveLogHandler(ILogHandler handler) {}

        public void LogMessage(string message, params object[] args) {}
        public void LogMessage(string message, LogMessageType messageType, params object[] args) {}
        public void LogMessage(string message, LogMessageType messageType, Exception exception, params object[] args) {}
    }
}
