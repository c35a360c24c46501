/*
 * A logging contract: GetLogger overloads give loggers for a module type, a name or a target
 * object. Handlers are added or removed to receive events, and messages carry an optional level,
 * exception and extra arguments.
 */
using SolbeVex.Common.Logging.Appender;
using System;

namespace SolbeVex.Common.Logging.Logger
{
    public interface ILogger
    {
        LogContext Context { get; }

        ILogger GetLogger();
        ILogger GetLogger(string moduleType);
        ILogger GetLogger(string moduleType, string moduleName);
        ILogger GetLogger(object target);

        void AddLogHandler(ILogHandler handler);
        void RemoveLogHandler(ILogHandler handler);

        void LogMessage(string message, params object[] args);
        void LogMessage(string message, LogMessageType messageType, params object[] args);
        void LogMessage(string message, LogMessageType messageType, Exception exception, params object[] args);
    }
}
