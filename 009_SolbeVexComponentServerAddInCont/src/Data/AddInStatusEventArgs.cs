/*
 * Carries the health status an add-in reports through its Heartbeat event, as serializable event
 * data.
 */
namespace SolbeVex.Component.Server.AddIn.Contracts.Data
{
    using System;

    [Serializable]
    public class AddInStatusEventArgs : EventArgs
    {
        public AddInStatusEventArgs(AddInStatus status)
        {
            this.Status = status;
        }

        public AddInStatus Status
        {
            get;
            // Only the constructor sets this, so the status stays fixed after creation.
            private set;
        }
    }

    public enum AddInStatus
    {
        Healthy,
        Problem,
        Error
    }
}
