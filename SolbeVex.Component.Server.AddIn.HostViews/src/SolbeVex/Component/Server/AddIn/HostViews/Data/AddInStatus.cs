namespace SolbeVex.Component.Server.AddIn.HostViews.Data
{
    using System;

    /// <summary>
    /// Indicates the current viability of an AddIn.
    /// </summary>
    public enum AddInStatus
    {
        /// <summary>
        /// Healthy is 0 and the default; adapters map statuses through int, so member order
        /// matters.
        /// </summary>
        Healthy,
        Problem,
        Error
    }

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
            private set;
        }
    }
}
