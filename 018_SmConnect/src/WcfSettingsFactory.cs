namespace SmConnect
{
    using System;
    using SolbeVex.Common.Security;
    using SolbeVex.Common.Wcf.Settings;

    /// <summary>
    /// Client settings for the services of one Station Manager host, one per component instance
    /// id. The password is kept encrypted, as WcfCommonSettings.NetworkCredential reads it.
    /// </summary>
    public class WcfSettingsFactory
    {
        private readonly string host;
        private readonly string user;
        private readonly string encryptedPassword;
        private readonly string domain;

        public WcfSettingsFactory(string host, string user, string password, string domain)
        {
            this.host = host;
            this.user = user;
            this.encryptedPassword = password == null ? null : password.Encrypt();
            this.domain = domain;
        }

        public WcfClientSettings Create(Guid instanceId)
        {
            return new WcfClientSettings { Host = host, UserName = user, Password = encryptedPassword, Domain = domain, InstanceId = instanceId };
        }
    }
}
