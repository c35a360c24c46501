/*
 * Server address and credentials passed to add-ins, with the password kept as a SecureString.
 */
using System.Security;

namespace SolbeVex.Client.HostBase.Core.Settings
{
    public class ClientServerSettings
    {
        public string       Address    { get; set; }
        public string       UserName   { get; set; }
        public SecureString Password   { get; set; }
        public string       DomainName { get; set; }
    }
}
