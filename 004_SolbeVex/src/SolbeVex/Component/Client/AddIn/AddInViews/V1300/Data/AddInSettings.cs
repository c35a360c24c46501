using System;

namespace SolbeVex.Component.Client.AddIn.AddInViews.V1300.Data
{
    /// <summary>
    /// Settings for the AddIn. 
    /// </summary>
    [Serializable]
    public class AddInSettings
    {
        /// <summary>
        /// Constructor for the AddInSettings class. Initializes new instances of the AddInSettings class.
        /// This class retains all of the passed in settings. 
        /// </summary>
        /// <param name="instanceId">GUID representing the unique instance of the AddIn within the Client.</param>
        /// <param name="host">The host name.</param>
        /// <param name="userName">The valid user name.</param>
        /// <param name="encryptedPassword">The encrypted password.</param>
        /// <param name="domain">The domain.</param>
        /// <param name="isAdmin">The role of the user.</param>
        public AddInSettings(Guid instanceId, string host, string userName, string encryptedPassword, string domain, bool isAdmin)
        {
            // Values are stored exactly as passed, with no null or empty checks. The private
            // setters mean nothing outside this class can change them after construction, so the
            // settings stay fixed for the add-in's lifetime.
            InstanceId = instanceId;
            Host = host;
            UserName = userName;
            // The password is kept in its encrypted form. This class never decrypts it, so whoever
            // consumes it must do that.
            EncryptedPassword = encryptedPassword;
            Domain = domain;
            IsAdmin = isAdmin;
        }

        /// <summary>
        /// Gets the GUID representing the unique instance of the AddIn within the Host.
        /// </summary>
        public Guid InstanceId { get; private set; }


        /// <summary>
        /// Gets the host name.
        /// </summary>
        public string Host { get; private set; }

        /// <summary>
        /// Gets the valid user name.
        /// </summary>
        public string UserName { get; private set; }

        /// <summary>
        /// Gets the encrypted password.
        /// </summary>
        public string EncryptedPassword { get; private set; }

        /// <summary>
        /// Gets the domain.
        /// </summary>
        public string Domain { get; private set; }

        /// <summary>
        /// Gets if the user is an admin.
        /// </summary>
        public bool IsAdmin { get; private set; }
    }
}
