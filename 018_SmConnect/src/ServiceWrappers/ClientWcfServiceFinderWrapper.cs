/*
 * Uses ClientWcfServiceFinder unchanged except that its heartbeat handler is overridden to do
 * nothing.
 */
using SolbeVex.Common.Wcf.Services.ServiceFinder;

namespace SmConnect.ServiceWrappers
{
    public class ClientWcfServiceFinderWrapper : ClientWcfServiceFinder
    {
        #region ClientServiceFinder Overrides

        protected override void OnHeartbeat(object state)
        {
            // Do not do anything
        }
    }

    #endregion

}
