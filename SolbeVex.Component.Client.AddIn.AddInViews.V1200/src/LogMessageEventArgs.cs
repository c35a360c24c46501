using System;

namespace SolbeVex.Component.Client.AddIn.AddInViews.V1200
{
    public enum LogMessageType
    {
        /// <summary>
        /// Value 0, so default(LogMessageType) is Undefined.
        /// </summary>
        Undefined,
        Debug,
        Information,
        Warning,
        Error,
        Fatal
    }

    /// <summary>
    /// A V1200 plug-in's log message for the host.
    /// </summary>
    [Serializable]
    public class LogMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Stamps the local time (DateTime.Now), not UTC, at construction; pass a time stamp to
        /// keep one taken earlier.
        /// </summary>
        public LogMessageEventArgs(string message, LogMessageType logMessageType)
            : this(message, logMessageType, DateTime.Now)
        {
        }

        public LogMessageEventArgs(string message, LogMessageType logMessageType, DateTime timeStamp)
        {
            Message = message;
            Type = logMessageType;
            TimeStamp = timeStamp;
        }

        public string Message { get; private set; }
        public LogMessageType Type { get; private set; }
        public DateTime TimeStamp { get; private set; }
    }
}
