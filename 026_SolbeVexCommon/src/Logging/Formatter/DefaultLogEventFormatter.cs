using System.Globalization;
using System.Linq;
using System.Text;

namespace SolbeVex.Common.Logging.Formatter
{
    /// <summary>
    /// One line per event: local time, level, process:thread:appdomain ids, context values and
    /// the message, followed by the exception text, if any, on the next lines.
    /// e.g. 2020-03-05 14:02:11.123 [Warning] [4711:12:1] [Module=MountPoint Mount=live] Connection busy
    /// </summary>
    public class DefaultLogEventFormatter : ILogEventFormatter
    {
        // Level names by value, since LogMessageType gives several names to each level.
        private static readonly string[] levelNames = { "All", "Debug", "Information", "Warning", "Error", "Fatal" };

        public string FormatLogEvent(LogEvent logEvent)
        {
            var level = (int)logEvent.MessageType;
            var text = new StringBuilder();
            text.Append(logEvent.TimeStamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
            text.Append(" [").Append(level >= 0 && level < levelNames.Length ? levelNames[level] : level.ToString()).Append("]");
            text.AppendFormat(" [{0}:{1}:{2}]", logEvent.ProcessId, logEvent.ThreadId, logEvent.AppDomainId);

            if (logEvent.Context != null && logEvent.Context.Count > 0)
                text.Append(" [").Append(string.Join(" ", logEvent.Context.Select(c => c.Key + "=" + c.Value))).Append("]");

            text.Append(" ").Append(logEvent.Message);

            if (logEvent.ExceptionText != null)
                text.AppendLine().Append(logEvent.ExceptionText);

            return text.ToString();
        }
    }
}
