/*
 * Bundles what an add-in receives when it starts: an instance Guid, the host's FrameworkAddInView
 * for calling back into the host, a host string, a user name, a password string stored exactly as
 * passed, a domain and an admin flag. Every field is assigned once in the constructor and exposed
 * only through get-only properties, so the object does not change after it is created.
 */
using System;

namespace SolbeVex.Component.Client.AddIn.AddInViews.V1100
{
    [Serializable]
    public class AddInContext
    {
        #region Private Members

        private Guid instanceId;
        private FrameworkAddInView frameworkHost;
        private string host;
        private string userName;
        private string encryptedPassword;
        private string domain;
        private bool isAdmin;
        #endregion

        #region Constructors

        /// <summary>
        /// No argument is validated, so null strings or a null host are stored and later returned
        /// as they are.
        /// </summary>
        public AddInContext(Guid instanceId, FrameworkAddInView frameworkHost, string host, string userName, string encryptedPassword, string domain, bool isAdmin)
        {
            this.instanceId = instanceId;
            this.frameworkHost = frameworkHost;
            this.host = host;
            this.userName = userName;
            this.encryptedPassword = encryptedPassword;
            this.domain = domain;
            this.isAdmin = isAdmin;
        }
        #endregion

        #region Properties
        public Guid InstanceId
        {
            get
            {
                return instanceId;
            }
        }

        public FrameworkAddInView FrameworkHost
        {
            get
            {
                return frameworkHost;
            }
        }

        public String Host
        {
            get
            {
                return host;
            }
        }

        public String UserName
        {
            get
            {
                return userName;
            }
        }

        public String EncryptedPassword
        {
            get
            {
                return encryptedPassword;
            }
        }

        public String Domain
        {
            get
            {
                return domain;
            }
        }

        public bool IsAdmin
        {
            get
            {
                return isAdmin;
            }
        }
        #endregion
    }
}
