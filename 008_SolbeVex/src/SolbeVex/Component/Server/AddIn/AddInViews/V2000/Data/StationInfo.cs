using System;
namespace SolbeVex.Component.Server.AddIn.AddInViews.V2000.Data
{
    /// <summary>
    /// Describes a station that supports command and control connections from network clients.
    /// </summary>
    [Serializable()]
    public class StationInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StationInfo"/> class.
        /// </summary>
        /// <param name="name">The name of the station.</param>
        /// <param name="password">The password for connections to the station.</param>
        public StationInfo(string name, string password)
        {
            // The password is kept in plain form, and it travels with the object whenever the
            // object is serialized across the add-in boundary.
            Name = name;
            Password = password;
        }

        /// <summary>
        /// Gets the name of the station.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the password for connections to the station.
        /// </summary>
        public string Password { get; private set; }
    }
}
