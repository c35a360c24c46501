namespace SolbeVex.Component.Client.AddIn.HostViews.Data
{
    using System;

    /// <summary>
    /// Start-up parameters for SQL Manager
    /// </summary>
    [Serializable]
    public class AddInSettings
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AddInSettings"/> class
        /// </summary>
        /// <param name="instanceId"> Unique Id for this AddIn instance</param>
        /// <param name="host"> Server name</param>
        /// <param name="userName"> User name to access ALREDOR</param>
        /// <param name="encryptedPassword"> Encrypted user password to access ALREDOR</param>
        /// <param name="domain"> Domain of user's credentials</param>
        /// <param name="isAdmin"> Set if user has administrator rights</param>
        public AddInSettings(
                Guid instanceId,
                string host,
                string userName,
                string encryptedPassword,
                string domain,
                bool isAdmin)
        {
            // Values are stored exactly as passed: nothing is checked here, so null or empty
            // strings and an empty Guid are accepted and must be handled by the code that reads
            // them.
            InstanceId = instanceId;
            Host = host;
            UserName = userName;
            // The password is kept in the form the host supplies and is never decrypted in this
            // class; the object is marked serializable, so this field travels with it wherever the
            // settings are serialized.
            EncryptedPassword = encryptedPassword;
            Domain = domain;
            // All setters are private, so once built the settings cannot change; a new instance is
            // needed for a different user or server.
            IsAdmin = isAdmin;
        }

        /// <summary>
        /// Gets a unique instance Id for ALREDOR UI controls
        /// </summary>
        public Guid InstanceId { get; private set; }

        /// <summary>
        /// Gets the server name
        /// </summary>
        public string Host { get; private set; }

        /// <summary>
        /// Gets the user name to access ALREDOR
        /// </summary>
        public string UserName { get; private set; }

        /// <summary>
        /// Gets the encrypted password to access ALREDOR
        /// </summary>
        public string EncryptedPassword { get; private set; }

        /// <summary>
        /// Gets the domain of user's credentials
        /// </summary>
        public string Domain { get; private set; }

        /// <summary>
        /// Gets a value indicating whether user has administrator rights
        /// </summary>
        public bool IsAdmin { get; private set; }
    }
}
