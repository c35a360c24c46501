using StationManagerCommonLibs;
using StationManagerCommonLibs.Services;
using SolbeVex.MediaEncoder.Config.Local;
using SolbeVex.MediaEncoder.Core;

namespace SolbeVex.MediaEncoder.Core
{
	/// <summary>
	/// Creates configured mount points.
	/// </summary>
	public class MountPointFactory : IMountPointFactory
	{
		/// <summary>
		/// Creates the mount point.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <returns>A new mount point.</returns>
		public MountPoint CreateMountPoint(string name)
		{
			// StationManagerSettings goes to the constructor, while LocalConfig and the dispatcher
			// are set right after it. Logger is not set here, and many members need it before use.
			return new MountPoint(name, StationManagerSettings) {
				LocalConfig = LocalConfig,
				NotificationDispatcher = NotificationDispatcher
			};
		}

		/// <summary>
		/// Gets or sets the station manager settings.
		/// </summary>
		/// <value>The station manager settings.</value>
		public IStationManagerSettings StationManagerSettings { get; set; }

		/// <summary>
		/// Gets or sets the notification dispatcher.
		/// </summary>
		/// <value>The notification dispatcher.</value>
		public NotificationDispatcher NotificationDispatcher { get; set; }

		/// <summary>
		/// Gets the local config.
		/// </summary>
		public ILocalConfig LocalConfig { get; set; }
	}
}
