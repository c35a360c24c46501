using System;
using SolbeVex.Common.Events;

namespace SolbeVex.Common.Wcf.Helpers
{
    /// <summary>
    /// Where services marked with ErrorHandlerBehavior report their errors, for the host to log.
    /// </summary>
    public static class ErrorHandlerHelper
    {
        public static event EventHandler<EventArgs<Exception>> OnError = delegate { };

        public static void RaiseError(object sender, Exception error)
        {
            OnError(sender, new EventArgs<Exception>(error));
        }
    }
}
