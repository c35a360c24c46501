using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SolbeVex.Common.Logging
{
    /// <summary>
    /// One logged message as handlers receive it and as the LoggerService sends it to its clients.
    /// The message is formatted with its args and the context is copied when the event is made,
    /// so later context changes don't alter it and it crosses the wire as plain text.
    /// </summary>
    [DataContract]
    public class LogEvent
    {
        public LogEvent(string message, LogMessageType messageType, Exception exception, object[] args,
                        DateTime timeStamp, LogContext context, int processId, int threadId, int appDomainId)
        {
            Message = Format(message, args);
            MessageType = messageType;
            ExceptionText = exception == null ? null : exception.ToString();
            TimeStamp = timeStamp;
            Context = context == null ? new Dictionary<string, string>() : context.ToDictionary();
            ProcessId = processId;
            ThreadId = threadId;
            AppDomainId = appDomainId;
        }

        [DataMember]
        public string Message { get; private set; }

        [DataMember]
        public LogMessageType MessageType { get; private set; }

        /// <summary>
        /// The exception's type, message and stack trace, or null.
        /// </summary>
        [DataMember]
        public string ExceptionText { get; private set; }

        [DataMember]
        public DateTime TimeStamp { get; private set; }

        [DataMember]
        public Dictionary<string, string> Context { get; private set; }

        [DataMember]
        public int ProcessId { get; private set; }

        [DataMember]
        public int ThreadId { get; private set; }

        [DataMember]
        public int AppDomainId { get; private set; }

        private static string Format(string message, object[] args)
        {
            if (message == null || args == null || args.Length == 0)
                return message;

            try
            {
                return string.Format(message, args);
            }
            catch (FormatException)
            {
                // A message whose braces don't match its args is kept, with the args after it.
                return message + " [" + string.Join(", ", args) + "]";
            }
        }
    }
}
