using System;

namespace SolbeVex.StationManagerClient.Core {
    /// <summary>
    /// Represents a method that will handle ServerEvent event.
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="eventArgs">Event arguments.</param>
    public delegate void ServerEventHandler(Object sender, ServerEventArgs eventArgs);

}
