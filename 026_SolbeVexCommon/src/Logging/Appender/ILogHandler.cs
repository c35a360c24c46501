/*
 * A sink for log events, which loggers take through AddLogHandler.
 */
namespace SolbeVex.Common.Logging.Appender
{
    public interface ILogHandler
    {
        void HandleLogEvent(LogEvent e);
    }
}
