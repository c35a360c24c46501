using System;

namespace SolbeVex.StationManagerClient.Core {
    /// <summary>
    /// Contains the names of all convenience ServerObserver properties.
    /// </summary>
    public class ServerProperties {

        /// <summary>
        /// Stores the client add-ins.
        /// </summary>
        public const String CLIENT_ADDINS = "ClientAddIns";

        /// <summary>
        /// Stores the "is user administrator" setting.
        /// </summary>
        public const String IS_ADMINISTRATOR = "IsAdministrator";

        /// <summary>
        /// Stores the station names.
        /// </summary>
        public const String STATION_NAMES = "StationNames";

        /// <summary>
        /// Stores the connection state.
        /// </summary>
        public const String CONNECTION_STATE = "ConnectionState";

        /// <summary>
        /// Stores the service state.
        /// </summary>
        public const String SERVICE_STATE = "ServiceState";

        /// <summary>
        /// Stores the "is executing action...task" state.
        /// </summary>
        public const String IS_EXECUTING_TASK = "IsExecutingTask";

        /// <summary>
        /// Stores the "streaming state" property name.
        /// </summary>
        public const String STREAMING_STATE = "StreamingState";

        /// <summary>
        /// Stores the "mounts described in configuration" property name.
        /// </summary>
        public const String STREAMING_MOUNTS = "StreamingMounts";

        /// <summary>
        /// Stores the "reported mounts" property name.
        /// </summary>
        public const String TOTAL_MOUNTS = "TotalMounts";

    }
}
