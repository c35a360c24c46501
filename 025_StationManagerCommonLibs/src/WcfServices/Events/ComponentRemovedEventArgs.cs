/*
 * Carries the instance id that a server callback reports for a removed component; it is read-only
 * after construction.
 */
using System;

namespace StationManagerCommonLibs.WcfServices.Events
{
    public class ComponentRemovedEventArgs : EventArgs
    {
        public ComponentRemovedEventArgs(Guid instanceId)
        {
            InstanceId = instanceId;
        }

        public Guid InstanceId { get; private set; }
    }
}
