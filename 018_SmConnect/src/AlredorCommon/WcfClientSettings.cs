/*
 * Plain settings bag grouping a host, an instance GUID and user name, password and domain strings,
 * with no behavior of its own.
 */
namespace SmConnect.AlredorCommon
{
    using System;

    public class WcfClientSettings
    {
        public Guid InstanceId { get; set; }
        public string Host { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
    }
}
