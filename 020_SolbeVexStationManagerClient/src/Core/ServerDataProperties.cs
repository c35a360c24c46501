using System;

namespace SolbeVex.StationManagerClient.Core {
    /// <summary>
    /// Contains the static server data properties.
    /// </summary>
    public class ServerDataProperties {

        /// <summary>
        /// Stores the domain name.
        /// </summary>
        public const String DOMAIN_NAME = "DomainName";

        /// <summary>
        /// Stores the value when server has domain.
        /// </summary>
        public const String HAS_DOMAIN = "HasDomain";

        /// <summary>
        /// Stores the local host property.
        /// </summary>
        public const String IS_LOCAL_HOST = "IsLocalHost";

        /// <summary>
        /// Stores the encrypted password.
        /// </summary>
        public const String ENCRYPTED_PASSWORD = "EncryptedPassword";

        /// <summary>
        /// Stores the password.
        /// </summary>
        public const String PASSWORD = "Password";

        /// <summary>
        /// Stores the "remember password setting" property.
        /// </summary>
        public const String REMEMBER_PASSWORD = "RememberPassword";

        /// <summary>
        /// Stores the "remember username setting" property.
        /// </summary>
        public const String REMEMBER_USER_NAME = "RememberUserName";

        /// <summary>
        /// Stores the server address.
        /// </summary>
        public const String SERVER_ADDRESS = "ServerAddress";

        /// <summary>
        /// Stores the actual server address.
        /// </summary>
        public const String ACTUAL_SERVER_ADDRESS = "ActualServerAddress";

        /// <summary>
        /// Stores the actual domain name.
        /// </summary>
        public const String ACTUAL_DOMAIN_NAME = "ActualDomainName";

        /// <summary>
        /// Stores the automatic connect.
        /// </summary>
        public const String IS_AUTO_CONNECT = "IsAutoConnect";

        /// <summary>
        /// Stores the server name.
        /// </summary>
        public const String SERVER_NAME = "ServerName";

        /// <summary>
        /// Stores the username.
        /// </summary>
        public const String USER_NAME = "UserName";

    }
}
