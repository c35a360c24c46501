/*
 * Carries one log entry raised through the add-in's MessageLogged event: message text, severity,
 * an exception, a time stamp and a context dictionary, all as serializable event data.
 */
namespace SolbeVex.Component.Server.AddIn.Contracts.Data
{
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class LogMessageEventArgs : EventArgs
    {
        public LogMessageEventArgs(string message, LogMessageType logMessageType, Exception ex, DateTime timeStamp, Dictionary<string, object> context)
        {
            this.Message = message;
            this.Type = logMessageType;
            this.Exception = ex;
            this.TimeStamp = timeStamp;
            // The dictionary is kept by reference, not copied, and every value put in it must
            // itself be serializable for these args to serialize.
            this.Context = context;
        }

        public string Message
        {
            get; private set;
        }

        public LogMessageType Type
        {
            get; private set;
        }

        public Exception Exception
        {
            get; private set;
        }

        public DateTime TimeStamp
        {
            get; private set;
        }

        public Dictionary<string, object> Context
        {
            get; private set;
        }
    }

    public enum LogMessageType
    {
        /// <summary>
        /// As the first member, Undefined is the zero default, so an unassigned type reads as
        /// Undefined.
        /// </summary>
        Undefined,

        Debug,

        Information,

        Warning,

        Error,

        Fatal
    }
}
