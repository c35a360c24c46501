/*
 * Creates named MountPoint objects and exposes settable station manager settings, notification
 * dispatcher and local config.
 */
using StationManagerCommonLibs.Services;
using SolbeVex.MediaEncoder.Config.Local;

namespace SolbeVex.MediaEncoder.Core
{
    public interface IMountPointFactory
    {
        MountPoint CreateMountPoint(string name);

        IStationManagerSettings StationManagerSettings { get; set; }
        NotificationDispatcher NotificationDispatcher { get; set; }
        ILocalConfig LocalConfig { get; set; }
    }
}
