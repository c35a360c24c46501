namespace SolbeVex.Component.Server.AddIn.HostViews.Data
{
    using System;
    using System.Collections.Generic;
    using SolbeVex.Common.Logging;

    /// <summary>
    /// A message logged by a server AddIn, in the host's own log levels.
    /// </summary>
    [Serializable]
    public class LogMessageEventArgs : EventArgs
    {
        public LogMessageEventArgs(string message, LogMessageType logMessageType, Exception ex, DateTime timeStamp, Dictionary<string, object> context)
        {
            this.Message = message;
            this.Type = logMessageType;
            this.Exception = ex;
            this.TimeStamp = timeStamp;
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

        /// <summary>
        /// The adapters pass the add-in's time stamp through unchanged, not the time of arrival.
        /// </summary>
        public DateTime TimeStamp
        {
            get; private set;
        }

        /// <summary>
        /// Serializing this object also serializes the Exception and every Context value, so each
        /// must be serializable.
        /// </summary>
        public Dictionary<string, object> Context
        {
            get; private set;
        }
    }
}
