/*
 * Duplex client for the logger contract that hands itself over as the callback target, so log
 * events the server pushes arrive in SendLogEvent and go to LogHandler. Each new channel is
 * wrapped in a LoggerClientServiceSafe, and Open, Close and CheckPulse go through that wrapper, so
 * channel failures are logged rather than thrown. Until a channel has been created, SafeService is
 * null and those three calls fail.
 */
namespace SolbeVex.Common.Wcf.Services.Logging
{
	using System;

	using Common.Logging;
	using Common.Logging.Appender;
	using Common.Logging.Logger;

	using Proxies;
    using Settings;

	public class LoggerClientService : WcfDuplexClientProxy<ILoggerService>, ILoggerService, ILoggerServiceCallback
	{
		#region Fields

		private LoggerClientServiceSafe SafeService;

        #endregion

		#region Properties

        public ILogHandler LogHandler { get; set; }

        #endregion

		#region Public Functions

		public override void StartUp(WcfClientSettings settings, string path)
		{
            StartService<ILoggerServiceCallback>(settings, path, this);
		}

        public void Open()
        {
            SafeService.Open();
        }

        public void Close()
        {
            SafeService.Close();
        }

        public void CheckPulse()
        {
            SafeService.CheckPulse();
        }

        public void SendLogEvent(LogEvent e)
        {
            if (LogHandler != null)
            {
                // With no LogHandler set, an incoming event is dropped.
                LogHandler.HandleLogEvent(e);
            }
        }

        #endregion

		#region Overrides

		protected override void OnNewChannelCreated(object sender, EventArgs e)
		{
			base.OnNewChannelCreated(sender, e);

			// Makes sure what we're not going to be using a null service.
            SafeService = new LoggerClientServiceSafe(Service);
            SafeService.Logger = this.Logger.GetLogger(this.SafeService);
		}

		#endregion
	}

	/// <summary>
	/// A sub class of SafeWcfService for the logger service.
	/// </summary>
	internal class LoggerClientServiceSafe : SafeWcfService<ILoggerService>
	{
		public LoggerClientServiceSafe(ILoggerService service) : base(service)
		{
		}
	}
}
