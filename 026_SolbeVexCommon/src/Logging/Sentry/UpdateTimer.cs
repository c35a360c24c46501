using System;
using System.Threading;

namespace SolbeVex.Common.Logging.Sentry
{
    /// <summary>
    /// Raises Update at Start and then once a minute until Stop, on a thread pool thread.
    /// </summary>
    public class UpdateTimer
    {
        private static readonly TimeSpan period = TimeSpan.FromMinutes(1);

        private readonly Timer timer;

        public event Action Update = delegate { };

        public UpdateTimer()
        {
            timer = new Timer(OnTick);
        }

        public void Start()
        {
            timer.Change(TimeSpan.Zero, period);
        }

        public void Stop()
        {
            timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void OnTick(object state)
        {
            try
            {
                Update();
            }
            catch
            {
                // A failed update (e.g. the host is not reachable yet) is retried at the next tick;
                // an exception on a timer thread would end the process.
            }
        }
    }
}
