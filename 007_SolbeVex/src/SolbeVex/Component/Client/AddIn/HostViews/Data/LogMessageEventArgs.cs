namespace SolbeVex.Component.Client.AddIn.HostViews.Data
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Malleable Client log types
    /// </summary>
    public enum LogMessageType
    {
        /// <summary>
        /// Undefined is the first member and so has the value zero, which is also what a default
        /// LogMessageType holds when no level was set.
        /// </summary>
        Undefined,

        Debug,

        Information,

        Warning,

        /// <summary>
        /// Members are declared in rising severity, so Error is numerically above Warning;
        /// comparisons such as "at least Warning" rely on this order, and inserting a member in the
        /// middle would shift every later value.
        /// </summary>
        Error,

        Fatal
    }

    /// <summary>
    /// Client event triggered when a client menu item is selected by the user
    /// </summary>
    /// <param name="sender">Client that fires menu item event</param>
    /// <param name="menuItem"> Menu item definition</param>
    public delegate void MenuItemEventHandler(object sender, MenuItem menuItem);

    /// <summary>
    /// Log message event arguments
    /// </summary>
    [Serializable]
    public class LogMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LogMessageEventArgs"/> class
        /// </summary>
        /// <param name="message">Text message</param>
        /// <param name="logMessageType">Log message type</param>
        /// <param name="ex">Exception associated with message</param>
        /// <param name="timeStamp">Time and date of log</param>
        /// <param name="context">Context information  where message was produced</param>
        public LogMessageEventArgs(
                string message,
                LogMessageType logMessageType,
                Exception ex,
                DateTime timeStamp,
                Dictionary<string, object> context)
        {
            Message = message;
            Type = logMessageType;
            // The exception may be null for plain messages without an error.
            Exception = ex;
            TimeStamp = timeStamp;
            // The dictionary is held by reference, not copied, so later changes made by the caller
            // show up in this object; as the class is serializable, every value stored in it must
            // also be serializable for the arguments to be serialized.
            Context = context;
        }

        /// <summary>
        /// Gets the log text message
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// Gets the log type
        /// </summary>
        public LogMessageType Type { get; private set; }

        /// <summary>
        /// Gets the exception of log message
        /// </summary>
        public Exception Exception { get; private set; }

        /// <summary>
        /// Gets the time stamp of log type
        /// </summary>
        public DateTime TimeStamp { get; private set; }

        /// <summary>
        /// Gets a key-value list 
        /// In Application log Options : all options that are used for the execution of the task
        /// In UI log Site : Site where the log happened
        /// </summary>
        public Dictionary<string, object> Context { get; private set; }
    }
}
