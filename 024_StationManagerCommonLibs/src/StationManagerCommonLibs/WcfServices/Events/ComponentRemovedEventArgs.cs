/*
 * Carries the instance id of a component the server reported as removed, fixed at construction.
 */
using System;

namespace StationManagerCommonLibs.WcfServices.Events
{
    public class ComponentRemovedEventArgs : EventArgs
    {
        #region Constructors

        public ComponentRemovedEventArgs(Guid instanceId)
        {
            InstanceId = instanceId;
        }

        #endregion

        #region Properties

        public Guid InstanceId { get; private set; }

        #endregion
    }
}
