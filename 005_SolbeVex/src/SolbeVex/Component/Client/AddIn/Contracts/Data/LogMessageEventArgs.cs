using System;
using System.Collections.Generic;

namespace SolbeVex.Component.Client.AddIn.Contracts.Data
{
	#region public enums

	/// <summary>
	/// The type logged messages.
	/// </summary>
	public enum LogMessageType
	{
		/// <summary>
		/// Undefined.
		/// </summary>
		Undefined = 0,

		/// <summary>
		/// Debug message.
		/// </summary>
		Debug,

		/// <summary>
		/// Informational message.
		/// </summary>
		Information,

		/// <summary>
		/// Warning.
		/// </summary>
		Warning,

		/// <summary>
		/// Error.
		/// </summary>
		Error,

		/// <summary>
		/// Fatal error.
		/// </summary>
		Fatal
	}

	#endregion public enums

	/// <summary>
	/// Arguments supplied with the log message event.
	/// </summary>
	[Serializable]
	public class LogMessageEventArgs : EventArgs
	{
		#region public properties

		/// <summary>
		/// Gets the message.
		/// </summary>
		public string Message
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the type of the message.
		/// </summary>
		public LogMessageType Type
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the reported exception, if any.
		/// </summary>
		public Exception Exception
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the date and time associated with this message.
		/// </summary>
		public DateTime TimeStamp
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the reported context.
		/// </summary>
		public Dictionary<string, object> Context
		{
			get;
			private set;
		}

		#endregion public properties

		#region ctor

		/// <summary>
		/// ctor
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="logMessageType">Type of the log message.</param>
		/// <param name="ex">The exception.</param>
		/// <param name="timeStamp">The time stamp.</param>
		/// <param name="context">The context.</param>
		public LogMessageEventArgs( string message, LogMessageType logMessageType, Exception ex, DateTime timeStamp, Dictionary<string, object> context )
		{
			// All values are stored as passed; a null exception or context is accepted, so readers
			// must check before use.
			this.Message = message;
			this.Type = logMessageType;
			// The exception travels across the add-in boundary with the serializable arguments, so
			// it must itself be serializable to reach the host.
			this.Exception = ex;
			// The time stamp is taken from the caller rather than set here, so it reflects when
			// the message was created, not when the host received it.
			this.TimeStamp = timeStamp;
			// The dictionary is stored by reference, and its values must be serializable for the
			// arguments to cross the boundary.
			this.Context = context;
		}
		#endregion ctor
	}
}
