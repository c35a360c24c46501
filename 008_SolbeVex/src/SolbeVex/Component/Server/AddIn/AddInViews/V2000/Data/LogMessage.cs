using System;
using System.Collections.Generic;
namespace SolbeVex.Component.Server.AddIn.AddInViews.V2000.Data
{
    /// <summary>
    /// Indicates the severity of a log message.
    /// </summary>
    public enum LogMessageType
    {
        /// <summary>
        /// Supplied for situations where it is invalid to indicate a specific type.
        /// </summary>
        Undefined,

        /// <summary>
        /// Used to conditionally report debugging information down to high detail.
        /// </summary>
        Debug,

        /// <summary>
        /// Used to report generic operational information.
        /// </summary>
        Information,

        /// <summary>
        /// Used to report operational conditions that are abnormal, 
        /// but not so severe as to halt or impair operations, 
        /// e.g., violation of of a maximum period for a procedure.
        /// </summary>
        Warning,

        /// <summary>
        /// Used to report operational errors that impair functionality, 
        /// but are not so severe as to shut down operations.
        /// </summary>
        Error,

        /// <summary>
        /// Used to report operational errors that result in halting of
        /// operations.
        /// </summary>
        Fatal
    }

    /// <summary>
    /// Provides access to data relevant to a message logged by a server AddIn.
    /// Subscribers can, for example, write the message to file or a database.
    /// </summary>
    [Serializable()]
    public class LogMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the LogMessageEventArgs class.
        /// </summary>
        /// <param name="message">A string containing the content of the message.</param>
        /// <param name="logMessageType">Indicates the severity level of the message.</param>
        /// <param name="ex">An Exception object representing an error that is the subject of the message, or null if no exception was applicable.</param>
        /// <param name="timeStamp">The date and time of the message.</param>
        /// <param name="context">Supplies scoping data for the message, e.g., the class and method where the message was raised.</param>
        public LogMessageEventArgs(string message, LogMessageType logMessageType,
            Exception ex, DateTime timeStamp, Dictionary<string, object> context)
        {
            // Message, exception and context are stored without checks, so each may be null. An
            // exception is expected to be null when none applies.
            Message = message;
            Type = logMessageType;
            Exception = ex;
            // The timestamp is kept with whatever DateTimeKind the caller supplied. No conversion
            // to UTC or local time happens here.
            TimeStamp = timeStamp;
            // The dictionary is stored by reference and stays mutable. For these arguments to
            // serialize, every value placed in it must itself be serializable.
            Context = context;
        }

        /// <summary>
        /// Gets a string representing the content of the message.
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// Gets the LogMessageType that identifies the severity level of the message.
        /// </summary>
        public LogMessageType Type { get; private set; }

        /// <summary>
        /// Gets an exception object representing an error that is the subject of the message, or null if no exception was applicable.
        /// </summary>
        public Exception Exception { get; private set; }

        /// <summary>
        /// Gets the date and time of the message.
        /// </summary>
        public DateTime TimeStamp { get; private set; }

        /// <summary>
        /// Gets scoping data for the message. This data takes the form of name/value pairs that describe such things as the class and method where the messages was raised.
        /// </summary>
        public Dictionary<string, object> Context { get; private set; }
    }
}
