using System;

namespace SolbeVex.Component.Client.AddIn.AddInViews.V1200
{
    /// <summary>
    /// What a V1200 plug-in is initialized with: its instance id, its host and the session's
    /// credentials (the password as the host encrypted it).
    /// </summary>
    [Serializable]
    public class AddInContext
    {
        public AddInContext(Guid instanceId, FrameworkAddInView frameworkHost, string host, string userName, string encryptedPassword, string domain, bool isAdmin)
        {
            InstanceId = instanceId;
            FrameworkHost = frameworkHost;
            Host = host;
            UserName = userName;
            EncryptedPassword = encryptedPassword;
            Domain = domain;
            IsAdmin = isAdmin;
        }

        public Guid InstanceId { get; private set; }
        public FrameworkAddInView FrameworkHost { get; private set; }
        public string Host { get; private set; }
        public string UserName { get; private set; }
        public string EncryptedPassword { get; private set; }
        public string Domain { get; private set; }
        public bool IsAdmin { get; private set; }
    }
}
