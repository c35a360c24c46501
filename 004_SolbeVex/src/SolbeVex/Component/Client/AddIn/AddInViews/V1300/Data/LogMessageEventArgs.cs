using System;
using System.Collections.Generic;

namespace SolbeVex.Component.Client.AddIn.AddInViews.V1300.Data
{
    /// <summary>
    /// The type of LogMessageEventArgs
    /// </summary>
    public enum LogMessageType
    {
        /// <summary>
        /// Undefined comes first so it gets the value 0, which is also the default of the enum.
        /// Members take their numeric values from their position, so reordering or inserting
        /// members changes the numbers of any values already stored.
        /// </summary>
        Undefined, 
        Debug, 
        Information, 
        Warning, 
        Error, 
        Fatal 
    }

    /// <summary>
    /// The classs encapsulates an event args for a log message
    /// </summary>
    [Serializable]
    public class LogMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor for the LogMessageEventArgs
        /// </summary>
        /// <param name="message">The message</param>
        /// <param name="logMessageType">The log message type</param>
        /// <param name="ex">The exception if any</param>
        /// <param name="timeStamp">The time stamp</param>
        /// <param name="context">The context</param>
        public LogMessageEventArgs(string message, LogMessageType logMessageType, Exception ex, DateTime timeStamp, Dictionary<string, object> context)
        {
            Message = message;
            Type = logMessageType;
            // Because the class is marked Serializable, serializing it fails unless the exception
            // and every context value are serializable too.
            Exception = ex;
            TimeStamp = timeStamp;
            // This keeps a reference to the caller's dictionary, not a copy, so later changes made
            // by the caller show through here.
            Context = context;
        }

        /// <summary>
        /// Get the message
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// Gets the log message type
        /// </summary>
        public LogMessageType Type { get; private set; }

        /// <summary>
        /// Gets the exception.
        /// </summary>
        public Exception Exception { get; private set; }

        /// <summary>
        /// Gets the time stamp.
        /// </summary>
        public DateTime TimeStamp { get; private set; }

        /// <summary>
        /// Gets the context.
        /// </summary>
        public Dictionary<string, object> Context { get; private set; }
    }
}
