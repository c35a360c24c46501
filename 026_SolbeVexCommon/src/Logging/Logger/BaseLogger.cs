/*
 * Base for loggers that hold a LogContext and a handler list. Every LogMessage overload funnels
 * into one that stamps the event with local time, the context, and process, managed-thread and
 * AppDomain ids. It then hands the event to the subclass's SendMessage, which decides which
 * handlers receive it.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using SolbeVex.Common.Logging.Appender;

namespace SolbeVex.Common.Logging.Logger {
    public abstract class BaseLogger : ILogger {
        protected BaseLogger(LogContext context) {
            Context = context;
            LogHandlers = new List<ILogHandler>();
        }

        public LogContext Context { get; private set; }
        /// <summary>
        /// Handlers are kept in the order they were added, and the subclasses call them in that
        /// order.
        /// </summary>
        protected List<ILogHandler> LogHandlers { get; private set; }

        public void AddLogHandler(ILogHandler handler) {
            LogHandlers.Add(handler);
        }

        public void RemoveLogHandler(ILogHandler handler) {
            LogHandlers.Remove(handler);
        }

        /// <summary>
        /// Defaults to Information with no exception; args are stored on the event as given.
        /// </summary>
        public void LogMessage(string message, params object[] args) {
            LogMessage(message, LogMessageType.Information, args);
        }

        public void LogMessage(string message, LogMessageType messageType, params object[] args) {
            LogMessage(message, messageType, null, args);
        }

        public void LogMessage(string message, LogMessageType messageType, System.Exception exception, params object[] args) {
            SendMessage(new LogEvent(message,
                                     messageType,
                                     exception,
                                     args,
                                     System.DateTime.Now,
                                     Context,
                                     Process.GetCurrentProcess().Id,
                                     Thread.CurrentThread.ManagedThreadId,
                                     System.AppDomain.CurrentDomain.Id));
        }

        public abstract ILogger GetLogger();
        public abstract ILogger GetLogger(string moduleType);
        public abstract ILogger GetLogger(string moduleType, string moduleName);
        public abstract ILogger GetLogger(object target);
        /// <summary>
        /// Each subclass decides delivery here, and the two differ in whether an event also travels
        /// to a parent logger.
        /// </summary>
        protected abstract void SendMessage(LogEvent logEvent);
    }
}
