using System;
using System.Security;
using System.Xml.Serialization;
using SolbeVex.Common.Observer;
using SolbeVex.Common.Security;

namespace SolbeVex.StationManagerClient.Core
{
    /// <summary>
    /// The saved settings of one server (an item of ServerDataList). Each change raises the
    /// ServerDataProperties name. The password is kept only as EncryptedPassword (DPAPI, current
    /// user, through SecurityExtensions); Password decrypts it on first read.
    /// </summary>
    public class ServerData : PropertyChangedNotifier, IDisposable
    {
        private string serverName;
        private bool isLocalHost;
        private string serverAddress;
        private bool isAutoConnect;
        private bool rememberUserName;
        private string userName;
        private bool rememberPassword;
        private string encryptedPassword;
        private bool hasDomain;
        private string domainName;
        private SecureString password;

        public string ServerName
        {
            get { return serverName; }
            set { Set(ref serverName, value, ServerDataProperties.SERVER_NAME); }
        }

        public bool IsLocalHost
        {
            get { return isLocalHost; }
            set { Set(ref isLocalHost, value, ServerDataProperties.IS_LOCAL_HOST, ServerDataProperties.ACTUAL_SERVER_ADDRESS, ServerDataProperties.ACTUAL_DOMAIN_NAME); }
        }

        public string ServerAddress
        {
            get { return serverAddress; }
            set { Set(ref serverAddress, value, ServerDataProperties.SERVER_ADDRESS, ServerDataProperties.ACTUAL_SERVER_ADDRESS, ServerDataProperties.ACTUAL_DOMAIN_NAME); }
        }

        public bool IsAutoConnect
        {
            get { return isAutoConnect; }
            set { Set(ref isAutoConnect, value, ServerDataProperties.IS_AUTO_CONNECT); }
        }

        public bool RememberUserName
        {
            get { return rememberUserName; }
            set { Set(ref rememberUserName, value, ServerDataProperties.REMEMBER_USER_NAME); }
        }

        public string UserName
        {
            get { return userName; }
            set { Set(ref userName, value, ServerDataProperties.USER_NAME); }
        }

        public bool RememberPassword
        {
            get { return rememberPassword; }
            set { Set(ref rememberPassword, value, ServerDataProperties.REMEMBER_PASSWORD); }
        }

        public string EncryptedPassword
        {
            get { return encryptedPassword; }
            set
            {
                if (encryptedPassword == value)
                {
                    return;
                }
                // The decrypted copy is dropped, not disposed: a caller may still hold it.
                password = null;
                Set(ref encryptedPassword, value, ServerDataProperties.ENCRYPTED_PASSWORD, ServerDataProperties.PASSWORD);
            }
        }

        public bool HasDomain
        {
            get { return hasDomain; }
            set { Set(ref hasDomain, value, ServerDataProperties.HAS_DOMAIN, ServerDataProperties.ACTUAL_DOMAIN_NAME); }
        }

        public string DomainName
        {
            get { return domainName; }
            set { Set(ref domainName, value, ServerDataProperties.DOMAIN_NAME, ServerDataProperties.ACTUAL_DOMAIN_NAME); }
        }

        /// <summary>
        /// Never null: an empty, read-only SecureString when no password is stored.
        /// </summary>
        [XmlIgnore]
        public SecureString Password
        {
            get { return password ?? (password = EncryptedPassword.DecryptSecure()); }
            set { EncryptedPassword = value.IsNullOrEmpty() ? null : value.Encrypt(); }
        }

        /// <summary>
        /// The address the service and the admin helper are reached at: "localhost" for the local
        /// host.
        /// </summary>
        public string ActualServerAddress
        {
            get { return IsLocalHost ? "localhost" : ServerAddress; }
        }

        /// <summary>
        /// The domain of the user's account: the domain when one is given, else the server itself
        /// (a local account of that machine).
        /// </summary>
        public string ActualDomainName
        {
            get { return HasDomain ? DomainName : ActualServerAddress; }
        }

        public void CopyTo(ServerData serverData)
        {
            serverData.ServerName = ServerName;
            serverData.IsLocalHost = IsLocalHost;
            serverData.ServerAddress = ServerAddress;
            serverData.IsAutoConnect = IsAutoConnect;
            serverData.RememberUserName = RememberUserName;
            serverData.UserName = UserName;
            serverData.RememberPassword = RememberPassword;
            serverData.EncryptedPassword = EncryptedPassword;
            serverData.HasDomain = HasDomain;
            serverData.DomainName = DomainName;
        }

        /// <summary>
        /// Drops what the options no longer keep: the user name (and what hangs on it) when it is
        /// not remembered or the server is local, the password when it is not remembered, the
        /// domain name without a domain.
        /// </summary>
        public void Cleanup()
        {
            if (IsLocalHost || !RememberUserName)
            {
                RememberUserName = false;
                UserName = null;
                RememberPassword = false;
                HasDomain = false;
            }
            if (!RememberPassword)
            {
                EncryptedPassword = null;
            }
            if (!HasDomain)
            {
                DomainName = null;
            }
        }

        public void Dispose()
        {
            if (password != null)
            {
                password.Dispose();
                password = null;
            }
        }

        private void Set<T>(ref T field, T value, params string[] propertyNames)
        {
            if (Equals(field, value))
            {
                return;
            }
            field = value;
            foreach (var propertyName in propertyNames)
            {
                RaisePropertyChanged(propertyName);
            }
        }
    }
}
