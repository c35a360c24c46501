namespace SolbeVex.Server.HostBase
{
    using System;
    using System.Threading.Tasks;

    internal static class ActionExtensions
    {
        /// <summary>
        /// Runs the action on a pool thread and waits for it at most the timeout: a TimeoutException
        /// when it takes longer (the action itself goes on), the action's own exception when it fails.
        /// </summary>
        public static void Invoke(this Action action, TimeSpan timeout)
        {
            var task = Task.Run(action);
            if (!((IAsyncResult)task).AsyncWaitHandle.WaitOne(timeout))
            {
                throw new TimeoutException("The action did not complete within " + timeout + ".");
            }

            task.GetAwaiter().GetResult();
        }
    }
}
