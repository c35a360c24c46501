/*
 * Carries a component the server announced through OnComponentAdded: its instance id, name,
 * version and location, all fixed at construction.
 */
using System;

namespace StationManagerCommonLibs.WcfServices.Events
{
    public class ComponentAddedEventArgs : EventArgs
    {
        #region Constructors

        public ComponentAddedEventArgs(Guid instanceId, string name, Version version, Uri path)
        {
            InstanceId = instanceId;
            Name = name;
            Version = version;
            Path = path;
        }

        #endregion

        #region Properties

        public Guid InstanceId { get; private set; }

        public string Name { get; private set; }

        public Version Version { get; private set; }

        public Uri Path { get; private set; }

        #endregion
    }
}
