/*
 * Starts and stops the station client and logs its exceptions. StationClientService must be
 * assigned before StartUp or Shutdown is called. Logger starts as a NullLogger, so logging works
 * even when none is set.
 */
using System;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Wcf.Settings;

namespace SolbeVex.MediaProxy.Common.WCF
{
	public class WcfServicesManager
	{
		public WcfServicesManager()
		{
            Logger = new NullLogger();
		}

		public StationClientService StationClientService { get; set; }

        public ILogger Logger { get; set; }

		public void StartUp(WcfClientSettings wcfSettings)
		{
			if (wcfSettings == null)
			{
				throw new ArgumentNullException("wcfSettings");
			}

			// Subscribing before StartUp means errors from the first refresh, which runs as soon
			// as the timer starts, are already logged here.
			StationClientService.ExceptionOccurred += OnClientException;
			StationClientService.StartUp(wcfSettings, ServiceNames.StationService);
		}

		public void Shutdown()
		{
			StationClientService.Shutdown();
			StationClientService.ExceptionOccurred -= OnClientException;
		}

        private void OnClientException(object sender, Exception ex)
        {
            Logger.LogMessage("Service Exception Occurred.", SolbeVex.Common.Logging.LogMessageType.Error, ex);
        }		
	}
}
