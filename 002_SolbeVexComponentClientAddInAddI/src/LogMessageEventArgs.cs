using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml.Serialization;

namespace SolbeVex.Component.Client.AddIn.AddInViews
{
    /// <summary>
    /// The enum for the logging destinations. 
    /// Can be flag enum, so combinations of destinations are valid and possible
    /// </summary>
    [Flags]
    public enum LogDestinationFlag
    {
        /// <summary>
        /// Each destination is a separate bit, so combinations are ORed together. For example, File
        /// | Network = 0x3.
        /// </summary>
        File				= 0x00000001,
        Network             = 0x00000002,
        MediaProxy			= 0x00000004
    }

    /// <summary> 
    /// This enum allows different logging levels for logging messages.
    /// Undefined				-   used for logging files read from a disk or from the network,
    ///								core will try determining message type. Files are supposed to be writen in
    ///								legacy format. No only ISO7 or ISOFrame for new files
    /// Error					-	everything that's wrong
    /// Information				-	something informal like "flow has started" (default)
    /// Debug					-	debugging messages
    /// Fatal					-   fatal logging, stops listening procedure, must say why
    /// </summary>
    public enum LogMessageType
    {
        /// <summary>
        /// The values rise with severity from Debug (1) to Fatal (5), and Undefined is 0, the
        /// default for an unset field.
        /// </summary>
        Undefined = 0,
        Debug = 0x00000001,
        Information = 0x00000002,
        Warning = 0x00000003,
        Error = 0x00000004,
        Fatal = 0x00000005
    }

    /// <summary>   
    /// To monitor the state we use this class to keep track of events
    /// The class contains a message, a source, a timestamp, a message type and destination flag.
    /// </summary>
    [Serializable]
    public class LogMessageEventArgs : EventArgs
    {
        /// <summary>
        /// This function is used to determine the message type from the syslog level string
        /// </summary>
        /// <param name="syslogLevel">The level text to determine the LogMessageType for</param>
        /// <returns></returns>
        public static LogMessageType messageTypeFromSyslogLevel(string syslogLevel)
        {
            LogMessageType type;
            // Matching is case-insensitive; a null level string throws instead of mapping to
            // Undefined.
            switch (syslogLevel.ToLower())
            {
                // The three most severe syslog levels all map to Fatal, and notice and info both
                // map to Information, so the original syslog level cannot be recovered from the
                // type.
                case "emergency":
                    type = LogMessageType.Fatal;
                    break;
                case "alert":
                    type = LogMessageType.Fatal;
                    break;
                case "critical":
                    type = LogMessageType.Fatal;
                    break;
                case "error":
                    type = LogMessageType.Error;
                    break;
                case "warning":
                    type = LogMessageType.Warning;
                    break;
                case "notice":
                    type = LogMessageType.Information;
                    break;
                case "info":
                    type = LogMessageType.Information;
                    break;
                case "debug":
                    type = LogMessageType.Debug;
                    break;
                // Any level that is not one of the listed syslog names maps to Undefined.
                default:
                    type = LogMessageType.Undefined;
                    break;
            }
            return type;
        }

        /// <summary>
        /// This function is used to determine the message type from the string
        /// </summary>
        /// <param name="type">The level text to determine the LogMessageType for</param>
        /// <returns></returns>
        public static LogMessageType messageTypeFromString(string type)
        {
            LogMessageType messageType;
            // This accepts the enum member names case-insensitively; "undefined" itself falls
            // through to the default case with the same result.
            switch (type.ToLower())
            {
                case "debug":
                    messageType = LogMessageType.Debug;
                    break;
                case "information":
                    messageType = LogMessageType.Information;
                    break;
                case "warning":
                    messageType = LogMessageType.Warning;
                    break;
                case "error":
                    messageType = LogMessageType.Error;
                    break;
                case "fatal":
                    messageType = LogMessageType.Fatal;
                    break;
                default:
                    messageType = LogMessageType.Undefined;
                    break;
            }
            return messageType;
        }

        private readonly StackTrace source;
        /// <summary>
        /// Every constructor assigns the message from its argument, so this empty default does not
        /// survive construction and a null argument stays null.
        /// </summary>
        private readonly String message = String.Empty;
        private readonly LogMessageType logMessageType;
        /// <summary>
        /// Constructors that take no destination leave the default of File.
        /// </summary>
        private readonly LogDestinationFlag logDestination = LogDestinationFlag.File;
        /// <summary>
        /// The tag is held only for the caller and is never written by ToString; ToFriendlyString
        /// shows it only when it is a string.
        /// </summary>
        private readonly object tag;
        private readonly DateTime timeStamp;
      
        #region Constructors

        /// <summary>
        /// Constructor with only a message and message type. The time stamp is set into the constructor.
        /// </summary>
        /// <param name="message">the message you give</param>
        /// <param name="logMessageType">the message type</param>
        public LogMessageEventArgs(String message, LogMessageType logMessageType)
        {
            this.message = message;
            this.logMessageType = logMessageType;
            // The time stamp is local time at construction; ToString converts it to UTC when
            // writing.
            timeStamp = DateTime.Now;
        }

        /// <summary>
        /// Constructor with only a message and message type. The time stamp is given in the constructor.
        /// </summary>
        /// <param name="message">the message you give</param>
        /// <param name="logMessageType">the message type</param>
        /// <param name="timeStamp">The time stamp</param>
        public LogMessageEventArgs(String message, LogMessageType logMessageType, DateTime timeStamp)
        {
            this.message = message;
            this.logMessageType = logMessageType;
            // A supplied time stamp is stored unchanged, including its DateTimeKind, which
            // ToUniversalTime relies on when converting.
            this.timeStamp = timeStamp;
        }

        /// <summary>
        /// Constructor with message, message type, and a tag. The object is only a tag and is not logged or stored.
        /// The tag for example could be a string describing the message in a broader context. The tag could also be a serialized part of a large XML file
        /// that is going to be saved into the log.
        /// The time stamp is set in the constructor.
        /// </summary>
        /// <param name="message">the message you give</param>
        /// <param name="logMessageType">the message type</param>
        /// <param name="theTag">an object</param>
        public LogMessageEventArgs(String message, LogMessageType logMessageType, Object theTag)
        {
            this.message = message;
            this.logMessageType = logMessageType;
            tag = theTag;
            timeStamp = DateTime.Now;
        }

        /// <summary>
        /// Constructor with message, message type, and the code source. The time stamp is set in the constructor.
        /// </summary>
        /// <param name="message">the message you give</param>
        /// <param name="logMessageType">the message type</param>
        /// <param name="source">the source code that triggered this message</param>
        public LogMessageEventArgs(String message, LogMessageType logMessageType, StackTrace source)
        {
            this.source = source;
            this.message = message;
            this.logMessageType = logMessageType;
            timeStamp = DateTime.Now;
        }

        /// <summary>
        /// Constructor with message, message type, and the destination flag. Destination flag can be combined. The time stamp is set in constrcutor.
        /// </summary>
        /// <param name="message">the message you give</param>
        /// <param name="logMessageType">the message type</param>
        /// <param name="logDestination">the destination flag. can be combined. e.g. FileNetwork being a combination of file logging and network logging</param>
        public LogMessageEventArgs(String message, LogMessageType logMessageType, LogDestinationFlag logDestination)
        {
            this.message = message;
            this.logMessageType = logMessageType;
            this.logDestination = logDestination;
            timeStamp = DateTime.Now;
        }

        /// <summary>
        /// // Constructor with message, message type, the destination flag, and the code source
        /// </summary>
        /// <param name="message">the message you give</param>
        /// <param name="logMessageType">the message type</param>
        /// <param name="logDestination">the destination flag. can be combined. e.g. FileNetwork being a combination of file logging and network logging</param>
        /// <param name="source">the source code that triggered this message</param>
        public LogMessageEventArgs(String message, LogMessageType logMessageType, LogDestinationFlag logDestination, StackTrace source)
        {
            this.source = source;
            this.message = message;
            this.logMessageType = logMessageType;
            this.logDestination = logDestination;
            timeStamp = DateTime.Now;
        }

        /// <summary>
        /// Constructor with message, message type, the destination flag, the code source, the timestamp.
        /// </summary>
        /// <param name="message">the message you give</param>
        /// <param name="logMessageType">the message type</param>
        /// <param name="logDestination">the destination flag. can be combined. e.g. FileNetwork being a combination of file logging and network logging</param>
        /// <param name="source">the source code that triggered this message</param>
        /// <param name="timeStamp">the timestamp. the time when this event has occured</param>
        public LogMessageEventArgs(String message, LogMessageType logMessageType, LogDestinationFlag logDestination, StackTrace source, DateTime timeStamp)
        {
            this.source = source;
            this.message = message;
            this.logMessageType = logMessageType;
            this.logDestination = logDestination;
            this.timeStamp = timeStamp;
        }

        /// <summary>
        /// Constructor with message, message type, the destination flag, the code source, the timestamp and a tag.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="logMessageType"></param>
        /// <param name="logDestination"></param>
        /// <param name="source"></param>
        /// <param name="timeStamp"></param>
        /// <param name="tag"></param>
        public LogMessageEventArgs(String message, LogMessageType logMessageType, LogDestinationFlag logDestination, StackTrace source, DateTime timeStamp, Object tag)
        {
            this.source = source;
            this.message = message;
            this.logMessageType = logMessageType;
            this.logDestination = logDestination;
            this.tag = tag;
            this.timeStamp = timeStamp;
        }

        #endregion

        #region Accessors

        /// <summary>
        /// The timestamp, the time this message was issued.
        /// </summary>
        public DateTime TimeStamp { get { return timeStamp; } }

        /// <summary>
        /// The message
        /// </summary>
        public string Message { get { return message; } }

        /// <summary>
        /// The message type
        /// </summary>
        public LogMessageType Type { get { return logMessageType; } }

        /// <summary>
        /// The destination, if the topic is relevant.
        /// </summary>
        public LogDestinationFlag Destination { get { return logDestination; } }

        /// <summary>
        /// A tag, an Object that is not written into the log, but can be associated with this log item for example for client application use.
        /// </summary>
        public Object Tag { get { return tag; } }

        /// <summary>
        /// The source, the code, a stack trace is provided with the log item.
        /// </summary>
        public StackTrace Source { get { return source; } }

        #endregion

        #region Stack trace helper functions

        /// <summary>
        /// Helper function to extract the namespace of the calling method.
        /// </summary>
        /// <returns></returns>
        public string GetSourceMethod()
        {
            // Frame 0 is the innermost frame, which is the method where the stack trace was
            // captured.
            if ((Source != null) && (Source.FrameCount > 0))
                return Source.GetFrame(0).GetMethod().ReflectedType.FullName + "." + Source.GetFrame(0).GetMethod().Name;
            else
                return String.Empty;
        }

        /// <summary>
        /// This function takes all the stack frame items that belong to components of this library and their namespaces,
        /// puts them together in a multi-line string and returns that string.
        /// </summary>
        /// <returns></returns>
        public string GetLocalStackFrames()
        {
            // Without a stack trace the result is an empty string rather than null, so callers can
            // append it unconditionally.
            if (Source == null)
                return String.Empty;

            var sb = new StringBuilder(1024);
            for (int frameCount = 0; frameCount < Source.FrameCount; frameCount++)
            {
                StackFrame stackFrame = Source.GetFrame(frameCount);
                
                // Check the full namesapce the invoked funtion, if it has the local lib namespace, add it
                string theNamespace = stackFrame.GetMethod().ReflectedType.FullName;
                string localNamespace = this.GetType().Namespace;
                
                // Only the first segment of this class's namespace is matched, and with Contains
                // rather than a prefix test, so every frame whose type name contains that root
                // name anywhere is kept.
                if (theNamespace.Contains(localNamespace.Split('.')[0]))
                {
                    sb.AppendLine(stackFrame.GetMethod().ReflectedType.FullName + "." + stackFrame.GetMethod().Name);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// This function takes a stack frame and all its items, puts them together in a multi-line string and returns that string.
        /// </summary>
        /// <returns></returns>
        public string GetStackFrames()
        {
            if (Source == null)
                return String.Empty;

            var sb = new StringBuilder(1024);
            for (int frameCount = 0; frameCount < Source.FrameCount; frameCount++)
            {
                StackFrame stackFrame = Source.GetFrame(frameCount);
                sb.AppendLine(stackFrame.GetMethod().ReflectedType.FullName + "." + stackFrame.GetMethod().Name);
            }

            return sb.ToString();
        }

        #endregion

        #region Loging output
        /// <summary>
        /// This function is used to extract the attribute value between two apostrophes.
        /// </summary>
        /// <param name="attribute"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public static string GetAttributeValue(String attribute, String message)
        {
            int position = message.IndexOf(attribute);
            if (position != -1)
            {
                int firstApost = message.IndexOf("\"", position);
                if (firstApost != -1)
                {
                    int secondApost = message.IndexOf("\"", firstApost + 1);
                    if (secondApost != -1)
                        return message.Substring(firstApost + 1, secondApost - 1 - firstApost - 1 + 1);
                }
            }
            return null;
        }

        /// <summary>
        /// This function is used to remove the attribute and its value in between apostrophes, including the apostrophes.
        /// </summary>
        /// <param name="attribute"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public static string RemoveAttributeValue(String attribute, String message)
        {
            string theNewMessage = message;
            int position = message.IndexOf(attribute);
            if (position != -1)
            {
                int firstApost = message.IndexOf("\"", position);
                if (firstApost != -1)
                {
                    int secondApost = message.IndexOf("\"", firstApost + 1);
                    if (secondApost != -1)
                        theNewMessage = message.Remove(position, (secondApost - position) + 2);
                }
            }
            return theNewMessage;
        }

        /// <summary>
        /// This static function recreates a log from a line of string.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static LogMessageEventArgs FromString(string text)
        {
            string theLine = text;

            // Get and remove attribute, extract time
            string timeStr = GetAttributeValue("LOGTIME", theLine);
            // The time and the level are mandatory: a line without them is rejected with an
            // exception instead of producing an entry with default values.
            if (timeStr == null)
                throw new Exception();
            DateTime logTime;
            // ToString writes the time in UTC with a trailing Z, and DateTime.TryParse converts
            // such a value to local time, so a round trip gives back a local time stamp.
            if (DateTime.TryParse(timeStr, out logTime) == false)
                throw new Exception();
            // LOGTIME is taken out before LOGLEVEL is searched, and both are removed, so that what
            // remains is exactly the message text written last by ToString.
            theLine = RemoveAttributeValue("LOGTIME", theLine);

            // Get and remove attribute, extract logLevel
            string logLevelStr = GetAttributeValue("LOGLEVEL", theLine);
            if (logLevelStr == null)
                throw new Exception();
            // An unrecognised level name does not throw here; it becomes Undefined, so only a
            // missing or unparseable time or a missing level aborts the parse.
            LogMessageType logMessageType = messageTypeFromString(logLevelStr);
            theLine = RemoveAttributeValue("LOGLEVEL", theLine);

            // Now theLine contains the message.
            return new LogMessageEventArgs(theLine, logMessageType, logTime);
        }

        /// <summary>
        /// This function formats the log message in a standard format  
        /// E.g. LOGTIME="2007-09-21 12:19:47Z" LOGLEVEL="Debug" 
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The time is written in UTC so that lines from machines in different time zones
            // compare and sort directly.
            DateTime theUtcTimestamp = timeStamp.ToUniversalTime();
            String strToReturn = String.Format("LOGTIME=\"{0}\" LOGLEVEL=\"{1}\" {2}",
                theUtcTimestamp.ToString("u"), logMessageType, message);
            return strToReturn;
        }

        /// <summary>
        /// This function formats the log message into a readable format containing the local time stamp,
        /// the message type, the message and, if the tag is a string, the tag on a new line.
        /// </summary>
        public string ToFriendlyString()
        {
            // The tag is shown only when it is a string; any other tag object is left out of the
            // text.
            if (tag is string)
            {
                // The "zzz" offset has its colon removed before it is embedded in the format, so
                // +02:00 is printed as +0200 after the local time.
                String strToReturn = String.Format("{0} {1} - {2}" + Environment.NewLine + "{3}",
                    timeStamp.ToString("dd/MMM/yy HH:mm:ss " + timeStamp.ToString("zzz").Replace(":", "")), logMessageType, message, tag);
                return strToReturn;
            }
            else
            {
                String strToReturn = String.Format("{0} {1} - {2}",
                    timeStamp.ToString("dd/MMM/yy HH:mm:ss " + timeStamp.ToString("zzz").Replace(":", "")), logMessageType, message);
                return strToReturn;
            }
        }
        #endregion
    }
}
