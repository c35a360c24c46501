using System;
namespace SolbeVex.Component.Server.AddIn.AddInViews.V2000.Data
{
    /// <summary>
    /// Indicates the current viability of an AddIn.
    /// </summary>
    public enum AddInStatus
    {
        /// <summary>
        /// Operating normally.
        /// </summary>
        Healthy, 

        /// <summary>
        /// A problem has been detected that could affect operations.
        /// </summary>
        Problem, 

        /// <summary>
        /// The AddIn is impaired or non-functional.
        /// </summary>
        Error,

        /// <summary>
        /// The names the add-ins report their status with, on the levels above.
        /// </summary>
        HEALTHY = Healthy,
        WARNING = Problem,
        ERROR = Error,
        HasProblems = Problem,
        NeedsAttention = Error
    }

    /// <summary>
    /// Provides arguments to event handlers related to AddIn status events.
    /// </summary>
    [Serializable()]
    public class AddInStatusEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AddInStatusEventArgs"/> class.
        /// </summary>
        /// <param name="status">The current status of the AddIn.</param>
        public AddInStatusEventArgs(AddInStatus status)
        {
            // The status is fixed at construction because the setter is private, so these
            // arguments can be serialized and passed across the add-in boundary without the value
            // changing.
            Status = status;
        }

        /// <summary>
        /// Gets the status of the AddIn.
        /// </summary>
        public AddInStatus Status { get; private set; }
    }
}
