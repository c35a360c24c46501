using System;
using System.Threading;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;

namespace SolbeVex.Common.Wcf.Helpers
{
    public class ServiceCallUtil
    {
        public static void TryCallAsync(int retries, TimeSpan interval, Action call)
        {
            TryCallAsync(retries, interval, call, new NullLogger());
        }

        /// <summary>
        /// Calls the method or delegate on a background thread, retrying after the given interval if it fails.
        /// </summary>
        /// <param name="retries">The amount of times to retry calling the method. <c>Negative retries will not call the method.</c></param>
        /// <param name="interval">The amount of time to sleep before retrying.</param>
        /// <param name="call">The Delegate or method to invoke.</param>
        /// <param name="logger">Logger used to report failed attempts.</param>
        public static void TryCallAsync(int retries, TimeSpan interval, Action call, ILogger logger)
        {
            // Negative retries start nothing. Otherwise TryCall runs on a thread pool thread and
            // its boolean result is discarded.
            if (retries < 0)
                return;

            new Action(() => TryCall(retries, interval, call, logger)).BeginInvoke(null, null);
        }


        public static bool TryCall(Action call)
        {
            return TryCall(call, new NullLogger());
        }

        public static bool TryCall(Action call, ILogger logger)
        {
            // A single attempt with no sleep.
            return TryCall(0, TimeSpan.FromMilliseconds(0), call, logger);
        }


        public static bool TryCall(int retries, TimeSpan interval, Action call)
        {
            return TryCall(retries, interval, call, new NullLogger());
        }

        /// <summary>
        /// Attempts to the call the method or delegate, if it fails it will sleep an arbitrary amount of time before trying again. If retrying continue to fail the method will return false.
        /// </summary>
        /// <param name="retries">The amount of times to try to call the method. <c>-1 retries will return true and the method.Invoke() will not be called.</c></param>
        /// <param name="interval">The amount of time to sleep before retrying.</param>
        /// <param name="call">The Delegate or method to invoke.</param>
        /// <returns>True if the method.Invoke() did not throw an exception. Otherwise false.</returns>
        public static bool TryCall(int retries, TimeSpan interval, Action call, ILogger logger)
        {
            // A negative count returns true without ever invoking call.
            if (retries < 0)
                return true;

            // Retries counts extra attempts: retries = 2 allows up to 3 calls and 2 sleeps.
            int i = retries;

            while (i >= 0)
            {
                try
                {
                    // Decremented before invoking, so the catch block sees the number of attempts
                    // still left.
                    i--;
                    call.Invoke();
                    return true;
                }
                catch (Exception ex)
                {

                    logger.LogMessage("TryCallError: " + call.Method.Name, LogMessageType.Error, ex);

                    // No sleep after the final failed attempt.
                    if (i >= 0)
                        Thread.Sleep(interval);
                }
            }
            return false;
        }

        public static bool TryCallIf(int retries, TimeSpan interval, Func<bool> call)
        {
            return TryCallIf(retries, interval, call, new NullLogger());
        }

        /// <summary>
        /// Attempts to the call the method or delegate, if it fails it will sleep an arbitrary amount of time before trying again. If retrying continue to fail the method will return false.
        /// </summary>
        /// <param name="retries">The amount of times to try to call the method. <c>-1 retries will return true and the method.Invoke() will not be called.</c></param>
        /// <param name="interval">The amount of time to sleep before retrying.</param>
        /// <param name="call">The Delegate or method to invoke.</param>
        /// <returns>True if the method.Invoke() did not throw an exception and returned true at some point. Otherwise false.</returns>
        public static bool TryCallIf(int retries, TimeSpan interval, Func<bool> call, ILogger logger)
        {
            if (retries < 0)
                return true;

            int i = retries;

            while (i >= 0)
            {
                try
                {
                    i--;
                    // A false result is retried like an exception but is not logged.
                    if (call.Invoke())
                        return true;
                }
                catch (Exception ex)
                {
                    logger.LogMessage("TryCallError: " + call.Method.Name, LogMessageType.Error, ex);
                }
                // Sleeps after a false result or an exception, except after the last attempt.
                if (i >= 0)
                    Thread.Sleep(interval);
            }
            return false;
        }
    }
}
