/*
 * Carries one log entry from an add-in: its text, a LogMessageType severity, destination bits, an
 * optional captured StackTrace, an optional tag and a time stamp, all fixed at construction.
 * ToString writes the entry as LOGTIME="..." LOGLEVEL="..." followed by the text. FromString reads
 * such a line back by extracting and cutting away those two quoted attributes with
 * GetAttributeValue and RemoveAttributeValue. The static mappers turn level names into
 * LogMessageType values, and the stack helpers render the trace as one type-qualified method name
 * per line.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Globalization ;
using System.Reflection ;

namespace SolbeVex.Component.Client.AddIn.AddInViews.V1100
{
	/// <summary>
	/// Each value is a distinct bit so destinations combine, e.g. File | Network is 0x03.
	/// </summary>
	[Flags]
	public enum LogDestinationFlag
	{
		File			= 0x01,
		Network			= 0x02,
        MediaProxy      = 0x04
    };

	public enum LogMessageType
	{
		Undefined,
		Debug,
		Information,
		Warning,
		Error,
		Fatal
	};

    [Serializable]
    public class LogMessageEventArgs : EventArgs
	{
		private readonly StackTrace source;

        private readonly string message = String.Empty;

		private readonly LogMessageType logMessageType;		
		/// <summary>
		/// Stays File for every constructor that takes no destination argument.
		/// </summary>
		private readonly LogDestinationFlag logDestination = LogDestinationFlag.File;
		private readonly object tag;

		private readonly DateTime timeStamp;		
		#region Statics
		#region MessageTypeEnumHelpers
		/// <summary>
		/// Compares the lower-cased input with syslog severity names. Emergency, alert and critical
		/// all map to Fatal, notice and info both map to Information, and any other text gives
		/// Undefined. A null argument throws when ToLower is called.
		/// </summary>
		public static LogMessageType messageTypeFromSyslogLevel( string syslogLevel )
		{
			LogMessageType msgType;

			string sLevel = syslogLevel.ToLower() ;
			if ( sLevel == "emergency" )		msgType = LogMessageType.Fatal ;
			else if ( sLevel == "alert" )		msgType = LogMessageType.Fatal ;
			else if ( sLevel == "critical" )	msgType = LogMessageType.Fatal ;
			else if ( sLevel == "error" )		msgType = LogMessageType.Error ;
			else if ( sLevel == "warning" )		msgType = LogMessageType.Warning ;
			else if ( sLevel == "notice" )		msgType = LogMessageType.Information ;
			else if ( sLevel == "info" )		msgType = LogMessageType.Information ;
			else if ( sLevel == "debug" )		msgType = LogMessageType.Debug ;
			else								msgType = LogMessageType.Undefined ;

			return msgType;
		}

		/// <summary>
		/// Accepts LogMessageType names in any letter case, so the names that ToString writes, such
		/// as Error, map back to the same value. Unknown text gives Undefined.
		/// </summary>
		public static LogMessageType messageTypeFromString( string type )
		{
			LogMessageType msgType;

			string logType = type.ToLower() ;
			if ( logType == "debug" )			msgType = LogMessageType.Debug ;
			else if ( logType == "information" )msgType = LogMessageType.Information ;
			else if ( logType == "warning" )	msgType = LogMessageType.Warning ;
			else if ( logType == "error" )		msgType = LogMessageType.Error ;
			else if ( logType == "fatal" )		msgType = LogMessageType.Fatal ;
			else								msgType = LogMessageType.Undefined ;

			return msgType;
		}
		#endregion
		#endregion

		#region Constructors
		/// <summary>
		/// Constructors without a time stamp argument use the local DateTime.Now at creation. Those
		/// without a destination, source or tag leave File, null and null.
		/// </summary>
		public LogMessageEventArgs( string message, LogMessageType logMessageType)
		{
			this.message = message;
			this.logMessageType = logMessageType;
			this.timeStamp = DateTime.Now;
		}

		public LogMessageEventArgs( string message, LogMessageType logMessageType, DateTime timeStamp)
		{
			this.message = message;
			this.logMessageType = logMessageType;
			this.timeStamp = timeStamp;
		}		

		public LogMessageEventArgs( string message, LogMessageType logMessageType, object theTag)
		{
			this.message = message;
			this.logMessageType = logMessageType;
			this.tag = theTag;
			this.timeStamp = DateTime.Now;
		}

		public LogMessageEventArgs( string message, LogMessageType logMessageType, StackTrace source)
		{
			this.message = message;
			this.logMessageType = logMessageType;
			this.source = source;
			this.timeStamp = DateTime.Now;
		}		

		public LogMessageEventArgs( string message, LogMessageType logMessageType, LogDestinationFlag logDestination)
		{
			this.message = message;
			this.logMessageType = logMessageType;
			this.logDestination = logDestination;
			this.timeStamp = DateTime.Now;
		}

		public LogMessageEventArgs( string message, LogMessageType logMessageType, LogDestinationFlag logDestination, StackTrace source )
		{
			this.message = message;
			this.logMessageType = logMessageType;
			this.logDestination = logDestination;
			this.source = source;
			this.timeStamp = DateTime.Now;
		}

		public LogMessageEventArgs( string message, LogMessageType logMessageType, LogDestinationFlag logDestination, StackTrace source, DateTime timeStamp )
		{
			this.message = message;
			this.logMessageType = logMessageType;
			this.logDestination = logDestination;
			this.source = source;
			this.timeStamp = timeStamp;
		}
		
		
		public LogMessageEventArgs( string message, LogMessageType logMessageType, LogDestinationFlag logDestination, StackTrace source, DateTime timeStamp, object tag )
		{
			this.message = message;
			this.logMessageType = logMessageType;
			this.logDestination = logDestination;
			this.source = source;
			this.tag = tag;
			this.timeStamp = timeStamp;
		}		
		#endregion

		#region Accessors
		public DateTime TimeStamp 
		{ 
			get {return timeStamp;}
		}

		public string Message
		{
			get
			{
				return message;
			}
		}

		public LogMessageType Type
		{
			get
			{
				return logMessageType;
			}
		}		

		public LogDestinationFlag Destination
		{
			get
			{
				return logDestination;
			}
		}

		public StackTrace Source
		{
			get
			{
				return source;
			}
		}

		public object Tag
		{
			get
			{
				return tag;
			}
		}
		#endregion
		
		#region Methods
		/// <summary>
		/// Frame 0 is the most recent call recorded in the trace. A missing or empty trace gives an
		/// empty string.
		/// </summary>
		public string GetSourceMethod()
		{	
			if( Source != null && Source.FrameCount > 0 )
				return Source.GetFrame(0).GetMethod().ReflectedType.FullName + "." + Source.GetFrame(0).GetMethod().Name ;

			return string.Empty ;
		}

		/// <summary>
		/// Keeps only frames whose reflected type name contains the first segment of this class's
		/// namespace, here SolbeVex, so a frame in a System type is dropped. The test is a
		/// substring match, so the segment may appear anywhere in the type name.
		/// </summary>
		public string GetLocalStackFrames()
		{	
			if( Source == null )
				return string.Empty;
		
			StringBuilder sb = new StringBuilder(1024);
			for ( int f = 0 ; f < Source.FrameCount ; f++ )
			{
				StackFrame frame = Source.GetFrame(f) ;
				string declaringNS = frame.GetMethod().ReflectedType.FullName ;
				string localNS = this.GetType().Namespace ;
				if ( declaringNS.Contains( localNS.Split('.')[0] ) )
				{
					sb.AppendLine( frame.GetMethod().ReflectedType.FullName + "." + frame.GetMethod().Name );
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// Gives the same output as GetLocalStackFrames without the namespace filter, with one line
		/// per frame.
		/// </summary>
		public string GetStackFrames()
		{	
			if( Source == null )
				return string.Empty ;
		
			StringBuilder sb = new StringBuilder(1024);
			for ( int f = 0 ; f < Source.FrameCount ; f++ )
			{
				StackFrame frame = Source.GetFrame(f) ;
				sb.AppendLine( frame.GetMethod().ReflectedType.FullName + "." + frame.GetMethod().Name );
			}

			return sb.ToString();
		}
		#endregion
		
		#region Statics
		#region ParseStringHelpers
		/// <summary>
		/// Finds the first occurrence of attribute anywhere in message and returns the text between
		/// the next two double quotes, or null if either quote is missing. For LOGTIME="x"
		/// LOGLEVEL="Error", LOGTIME gives vStart 8 and vEnd 10, so the substring starts at 9 with
		/// length 1 and yields x.
		/// </summary>
		public static string GetAttributeValue( string attribute, string message )
		{
			int aStart = message.IndexOf( attribute );
			if ( aStart == -1 ) return null;
			int vStart = message.IndexOf( "\"", aStart );
			if ( vStart == -1 ) return null;
			int vEnd = message.IndexOf( "\"", vStart + 1 );
			if ( vEnd == -1 ) return null;
			return message.Substring( vStart+1, vEnd - 1 - ( vStart + 1 ) + 1 );
		}

		/// <summary>
		/// Searches the same way as GetAttributeValue and returns message unchanged when that
		/// search fails. Otherwise it removes from the attribute name through the closing quote
		/// plus one more character, which is the space ToString writes between parts. In
		/// LOGTIME="x" LOGLEVEL="Error", aStart 0 and vEnd 10 remove 12 characters and leave
		/// LOGLEVEL="Error".
		/// </summary>
		public static string RemoveAttributeValue( string attribute, string message )
		{
			string newMessage = message;
			int aStart = message.IndexOf( attribute );
			if ( aStart == -1 ) return newMessage;
			int vStart = message.IndexOf( "\"", aStart );
			if ( vStart == -1 ) return newMessage;
			int vEnd = message.IndexOf( "\"", vStart + 1 );
			if ( vEnd == -1 ) return newMessage;
			newMessage = message.Remove( aStart, vEnd - aStart + 2 );
			
			return newMessage;
		}
		#endregion

		/// <summary>
		/// Reverses ToString: LOGTIME is read and removed first, then LOGLEVEL, and whatever
		/// remains becomes the message. LOGTIME="..." LOGLEVEL="Error" disk full yields the text
		/// disk full at level Error. A missing or unparsable time, or a missing level, throws a
		/// plain Exception. Destination, source and tag are not in the text, so they come back as
		/// File, null and null.
		/// </summary>
		public static LogMessageEventArgs FromString( string text )
		{
			string remainingMsg = text;
			string sTimeStamp = GetAttributeValue( "LOGTIME", remainingMsg );
			if ( sTimeStamp == null ) throw new Exception();
			DateTime timeStamp;
			if ( !DateTime.TryParse( sTimeStamp, CultureInfo.InvariantCulture, DateTimeStyles.None, out timeStamp ) ) throw new Exception();
			remainingMsg = RemoveAttributeValue( "LOGTIME", remainingMsg );

			string sLogType = GetAttributeValue( "LOGLEVEL", remainingMsg );
			if ( sLogType == null ) throw new Exception();
			LogMessageType logType = LogMessageEventArgs.messageTypeFromString( sLogType );
			remainingMsg = RemoveAttributeValue( "LOGLEVEL", remainingMsg );

			return new LogMessageEventArgs( remainingMsg, logType, timeStamp );
		}
		#endregion
		#region Formatting
		public override string ToString()
		{
			// The stored time is treated as local unless its Kind is UTC, and it is written in the
			// sortable u pattern, which ends in Z.
			DateTime utcTimestamp = this.timeStamp.ToUniversalTime();
			string logLine = String.Format( "LOGTIME=\"{0}\" LOGLEVEL=\"{1}\" {2}", utcTimestamp.ToString( "u" ), this.logMessageType, this.message ) ;
			return logLine;
		}

        /// <summary>
        /// Appends the zzz offset with its colon removed, e.g. +01:00 becomes +0100, to the pattern
        /// dd/MMM/yy HH:mm:ss. A string tag is added on its own line after the message, and any
        /// other tag is left out.
        /// </summary>
        public string ToFriendlyString()
        {
            if (this.tag is string)
            {
                return String.Format("{0} {1} - {2}" + Environment.NewLine + "{3}", this.timeStamp.ToString(@"dd/MMM/yy HH:mm:ss " + this.timeStamp.ToString("zzz").Replace(":", "")), this.logMessageType, this.message, this.tag);
            }
            else
            {
                return String.Format("{0} {1} - {2}", this.timeStamp.ToString(@"dd/MMM/yy HH:mm:ss " + this.timeStamp.ToString("zzz").Replace(":", "")), this.logMessageType, this.message);
            }
        }
		#endregion
	}
}
