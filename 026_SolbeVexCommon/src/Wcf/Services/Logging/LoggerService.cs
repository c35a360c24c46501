namespace SolbeVex.Common.Wcf.Services.Logging
{
    using System.ServiceModel;

    using Common.Async;
	using Common.Logging;
	using Common.Logging.Appender;

	using Proxies;
    using SolbeVex.Common.Wcf.Services;

	/// <summary>
	/// One shared instance serves all clients with concurrent calls, so the callback fan-out has to
	/// stay thread-safe.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
	public class LoggerService : DuplexWcfServerProxy<ILoggerService, ILoggerServiceCallback>, ILoggerService, ILoggerServiceCallback, ILogHandler
	{
		#region Fields

		/// <summary>
		/// Used to send log events in an async way - will clear out the log events
		/// in a FIFO way
		/// </summary>
		private readonly AsyncActionQueue asyncLogSender;

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="LoggerService" /> class.
		/// </summary>
		public LoggerService()
		{
            Service = this;
		    this.Path = CommonServiceNames.LoggerService;

			// The queue starts in the constructor, so events can be queued as soon as the service
			// exists.
			this.asyncLogSender = new AsyncActionQueue();
			this.asyncLogSender.Name = "LoggerService's async log sender";
			this.asyncLogSender.Start();
		} 

		#endregion

		#region Public Functions

		public void Open()
		{
			this.AddCallback();
		}

		public void Close()
		{
            this.RemoveCallback();
        }

        public void CheckPulse()
        {

        }

        public void HandleLogEvent(LogEvent e)
        {
            // Lets this service act as a local log handler, so events logged in this process reach
            // every connected client.
            this.SendLogEvent(e);
        }

        public void SendLogEvent(LogEvent e)
        {
            // Queuing returns at once, so the logging caller never waits on slow or dead clients;
            // events go out in the order they were queued.
            this.asyncLogSender.Enqueue(() =>
            {
            // We don't care if someone crashes - we still want the others to get the logs
            this.CallbackAction(callback =>
            {
                callback.SendLogEvent(e);
            });
            });
        }

		#endregion

		#region Overrides

		public override void Stop()
		{
			// The sender stops before the base teardown so no queued fan-out runs against a
			// service being stopped.
			this.asyncLogSender.Stop();

			base.Stop();
		}

		#endregion
	}
}
