/*
 * Holds a required service reference and a logger, which is a NullLogger until replaced. It offers
 * two helpers that run a call and turn any exception into a log entry. TryGetValue hands back a
 * caller-chosen fallback value, while TryExecuteAction simply returns.
 */
namespace SmConnect.AlredorCommon
{
	using System;
	using System.Threading;
	using SolbeVex.Common.Logging;
	using SolbeVex.Common.Logging.Logger;
	using SolbeVex.Common.Wcf.Proxies;

	public abstract class SafeWcfService<TService>
		where TService : class, IWcfService
	{
		protected SafeWcfService(TService service)
		{
			if (service == null)
				throw new ArgumentNullException("service");

			Service = service;
			Logger  = new NullLogger();
		}

		public TService Service { get; private set; }

		public ILogger Logger { get; set; }

		/// <summary>
		/// Example: TryGetValue(false, () =&gt; call()) yields the call's result, or false if it
		/// throws, after logging the exception with the current stack trace.
		/// </summary>
		protected T TryGetValue<T>(T valueIfCallFails, Func<T> valueSupplier)
		{
			try
			{
				return valueSupplier();
			}
			catch (ThreadAbortException)
			{
				// Thread aborts are logged at Debug level, apart from other failures, which are
				// logged as Error.
				Logger.LogMessage("Aborted while fetching service value. {0}", LogMessageType.Debug, Environment.StackTrace);
				return valueIfCallFails;
			}
			catch (Exception ex)
			{
				Logger.LogMessage("Error occurred fetching service value., {0}", LogMessageType.Error, ex, Environment.StackTrace);
				return valueIfCallFails;
			}
		}

		protected void TryExecuteAction(Action action)
		{
			try
			{
				action();
			}
			catch (ThreadAbortException)
			{
				Logger.LogMessage("Aborted while executing service action. {0}", LogMessageType.Debug, Environment.StackTrace);
			}
			catch (Exception ex)
			{
				Logger.LogMessage("Error occurred executing service action. {0}", LogMessageType.Error, ex, Environment.StackTrace);
			}
		}
	}
}
