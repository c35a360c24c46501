namespace SolbeVex.Common.Wcf.Settings
{
    using System;

    /// <summary>
    /// Contains all configurable Wcf client settings
    /// </summary>
	public class WcfClientSettings
	{
		/// <summary>
		/// The GUID to identify this particular instance of a Wcf client
		/// </summary>
		public Guid InstanceId { get; set; }

		/// <summary>
		/// The host where the Wcf client will be hosted
		/// </summary>
		public string Host { get; set; }

        /// <summary>
        /// The username that will be used to log in as
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// The password
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// The domain that the access will be granted
        /// </summary>
        public string Domain { get; set; }
	}
}
