using System;
using System.Collections.Generic;
using System.Threading;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Threading;

namespace SolbeVex.Common.Async
{
    /// <summary>
    /// Runs the enqueued actions one after another, in enqueue order, on its own worker thread.
    /// An action that throws is logged and the next one runs. Stop lets the worker finish the
    /// actions already queued (within StopTimeout) before it exits.
    /// </summary>
    public class AsyncActionQueue : BaseRunnable
    {
        private readonly Queue<Action> actions = new Queue<Action>();

        public void Enqueue(Action action)
        {
            lock (actions)
            {
                actions.Enqueue(action);
                Monitor.Pulse(actions);
            }
        }

        protected override void OnThreadStopBegin()
        {
            lock (actions)
            {
                Monitor.PulseAll(actions);
            }
        }

        protected override void Run()
        {
            while (true)
            {
                Action action;
                lock (actions)
                {
                    while (actions.Count == 0)
                    {
                        if (!IsRunning)
                        {
                            return;
                        }
                        Monitor.Wait(actions);
                    }
                    action = actions.Dequeue();
                }

                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Logger.LogMessage("Queued action failed", LogMessageType.Error, e);
                }
            }
        }
    }
}
