/*
 * Wraps a service so that calls to it do not pass ordinary exceptions to the caller: Open, Close
 * and CheckPulse run through TryExecuteAction, and subclasses can read values through TryGetValue
 * with a fallback. Failures go to Logger, which starts as a NullLogger and so discards them until
 * the owner assigns another logger.
 */
using System;

namespace SolbeVex.Common.Wcf.Services
{
	using Common.Logging;
	using Common.Logging.Logger;
	using Proxies;

    public abstract class SafeWcfService<TService>
    where TService : class, IWcfService
    {
        protected SafeWcfService(TService service)
        {
            if (service == null)
                throw new ArgumentNullException("service");

            this.Service = service;
            Logger = new NullLogger();
        }

        public TService Service { get; private set; }
		public ILogger Logger { get; set; }

        public void Open()
        {
            TryExecuteAction(() => Service.Open());
        }

        public void Close()
        {
            TryExecuteAction(() => Service.Close());
        }

        public void CheckPulse()
        {
            TryExecuteAction(() => Service.CheckPulse());
        }

        /// <summary>
        /// Returns the supplier's result, or valueIfCallFails when it throws; for example,
        /// TryGetValue(false, () =&gt; Service.Flag) yields false if reading Flag fails.
        /// </summary>
        protected T TryGetValue<T>(T valueIfCallFails, Func<T> valueSupplier)
        {
            try
            {
                return valueSupplier();
            }
            catch (System.Threading.ThreadAbortException)
            {
                Logger.LogMessage("Aborted while fetching service value. {0}", LogMessageType.Warning, Environment.StackTrace);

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
            catch (System.Threading.ThreadAbortException)
            {
                // An abort is logged as a warning with the current stack trace, but the runtime
                // raises ThreadAbortException again when this catch block ends unless the abort is
                // reset.
                Logger.LogMessage("Aborted while executing service action. {0}", LogMessageType.Warning, Environment.StackTrace);
            }
            catch (Exception ex)
            {
                Logger.LogMessage("Error occurred executing service action. {0}", LogMessageType.Error, ex, Environment.StackTrace);
            }
        }
    }
}
