using System;

namespace SolbeVex.Component.Client.AddIn.Contracts.Data
{
	///<summary>
	///This type defines all the core settings that are available to all plugins.
	///</summary>
	[Serializable]
	public class AddInSettings
	{
		/// <summary>
		/// The host builds one instance per started add-in and passes it to
		/// IClientAddInContract.Initialize; arguments are stored as given, with no null or empty
		/// checks.
		/// </summary>
		public AddInSettings(Guid instanceId, string host, string userName, string encryptedPassword, string domain, bool isAdmin)
		{
			this.InstanceId = instanceId;
			this.Host = host;
			this.UserName = userName;
			// The value is kept in its encrypted form; this type performs no decryption.
			this.EncryptedPassword = encryptedPassword;
			this.Domain = domain;
			this.IsAdmin = isAdmin;
		}

		/// <summary>
		/// Gets the instance id of the AddIn instance started by the host.
		/// </summary>
		public Guid InstanceId
		{
			// Private setters keep the settings read-only to the add-in once constructed.
			get;
			private set;
		}

		/// <summary>
		/// Gets the host URL.
		/// </summary>
		public string Host
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the user name that can be used to logon to the host.
		/// </summary>
		public string UserName
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the password that can be used to logon to the host.
		/// </summary>
		public string EncryptedPassword
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the domain name that can be used to log on to the host.
		/// </summary>
		public string Domain
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets a value that indicates whether user has administrative rights.
		/// </summary>
		public bool IsAdmin
		{
			get;
			private set;
		}
	}
}
