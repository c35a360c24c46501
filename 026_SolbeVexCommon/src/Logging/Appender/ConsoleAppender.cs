/*
 * Writes each log event to standard output as one line, formatted by a single
 * DefaultLogEventFormatter that the constructor creates and every event reuses.
 */
using System;
using SolbeVex.Common.Logging.Formatter;

namespace SolbeVex.Common.Logging.Appender {
    public class ConsoleAppender : ILogHandler {
        private readonly DefaultLogEventFormatter logEventFormatter;

        public ConsoleAppender() {
            logEventFormatter = new DefaultLogEventFormatter();
        }

        public void HandleLogEvent(LogEvent e) {
            Console.WriteLine(logEventFormatter.FormatLogEvent(e));
        }
    }
}
