/*
 * Turns a single log event into its text form.
 */
namespace SolbeVex.Common.Logging.Formatter
{
    public interface ILogEventFormatter
    {
        string FormatLogEvent(LogEvent logEvent);
    }
}
