using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Security;
using System.Security.Permissions;
using System.Threading;

namespace SolbeVex.Common.Threading {
    /// <summary>
    /// Defines a synchronization context for the thread on which an object is created.
    /// </summary>
    [SecurityPermission(SecurityAction.Demand, ControlThread = true)]
    public class AffinitySynchronizer : ThreadPoolSynchronizer {
        public AffinitySynchronizer() : this("AffinitySynchronizer Worker Thread") {
        }

        public AffinitySynchronizer(string threadName) : base(1, threadName) {
        }

        /// <summary>
        /// Returns this instead of a copy, so every captured context posts to the same worker
        /// thread.
        /// </summary>
        public override SynchronizationContext CreateCopy() {
            return this;
        }
    }
}
