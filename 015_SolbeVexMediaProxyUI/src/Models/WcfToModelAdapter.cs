/*
 * Copies a station model received from the service onto the UI's Station objects. ModifyStation
 * reconciles mounts by name in two passes. The first pass updates or creates a Mount for each
 * mount model, and the second removes local mounts the model no longer lists. Each mount's status
 * and its source, multiplexer and router statistics are copied field by field, so only values that
 * change raise notifications.
 */
using System.Linq;
using SolbeVex.MediaProxy.Common.WCF;

namespace SolbeVex.MediaProxy.UI.Models
{
    public static class WcfToModelAdapter
    {
        public static void ModifyStation(Station station, StationModel stationModel)
        {
            // The station model stays locked for both passes, so code taking the same lock cannot
            // change its mount list mid-reconciliation.
            lock (stationModel)
            {
                // Example: with local mounts A and B and model mounts B and C, B is updated, C is
                // created and added, and A is removed by the second pass. A name repeated in the
                // model updates the mount created for its first occurrence.
                foreach (MountModel mountModel in stationModel.MountPoints)
                {
                    Mount mount = station.FindMount(mountModel.Name);

                    if (mount == null)
                    {
                        // A new mount is filled before AddMount, so MountAdded handlers see its
                        // data.
                        mount = new Mount(station, mountModel.Name);
                        ModifyMount(mount, mountModel);
                        station.AddMount(mount);
                    }
                    else
                    {
                        ModifyMount(mount, mountModel);
                    }
                }

                // Iterates the Mounts snapshot, so removing from the station during the loop is
                // allowed.
                foreach (Mount mount in station.Mounts)
                {
                    if (stationModel.MountPoints.Any(m => m.Name == mount.MountName) == false)
                    {
                        station.RemoveMount(mount.MountName);
                    }
                }
            }
        }

        private static void ModifyMount(Mount mount, MountModel mountModel)
        {
            mount.Status = mountModel.Status;
            mount.Online = mountModel.Online;
            ModifyMediaSource(mount.MediaSource, mountModel.Source);
            ModifyMediaMultiplexer(mount.MediaMultiplexer, mountModel.Multiplexer);
            ModifyMediaRouter(mount.MediaRouter, mountModel.Router);
        }

        private static void ModifyMediaSource(MediaSource mediaSource, MediaSourceModel mediaSourceModel)
        {
            mediaSource.BytesRead = mediaSourceModel.BytesRead;
            mediaSource.Connected = mediaSourceModel.Connected;
            mediaSource.ContentType = mediaSourceModel.ContentType;
            mediaSource.EncoderVersion = mediaSourceModel.EncoderVersion;
            mediaSource.PacketsRead = mediaSourceModel.PacketsRead;
            // The model's endpoint must be non-null, because the ServerEndPoint setter throws on
            // null. Through StationManager's service handlers, that exception ends up logged.
            mediaSource.ServerEndPoint = mediaSourceModel.ServerEndpoint;
            mediaSource.ServerType = mediaSourceModel.ServerType;
            mediaSource.TimeStarted = mediaSourceModel.StartTime;
        }

        private static void ModifyMediaMultiplexer(MediaMultiplexer mediaMultiplexer, MediaMultiplexerModel multiplexerModel)
        {
            // The cast truncates to whole milliseconds, so 1500.7 ms becomes 1500.
            mediaMultiplexer.CuePointCorrectionDelay = (int)multiplexerModel.CuePointDelayCorrection.TotalMilliseconds;
            mediaMultiplexer.CuePointsSent = multiplexerModel.CuePointsSent;
            mediaMultiplexer.InternalTime = multiplexerModel.InternalTime;
            mediaMultiplexer.MachineDriftTime = multiplexerModel.MachineDriftTime;
            mediaMultiplexer.MediaDriftTime = multiplexerModel.MediaDriftTime;
            mediaMultiplexer.NowPlayingUrl = multiplexerModel.NowPlayingUrl;
            mediaMultiplexer.AdLookupUrl = multiplexerModel.AdLookupUrl;
            mediaMultiplexer.CuepointType = multiplexerModel.CuepointType;
            mediaMultiplexer.OutputType = multiplexerModel.OutputType;
        }

        private static void ModifyMediaRouter(MediaRouter mediaRouter, MediaRouterModel mediaRouterModel)
        {
            mediaRouter.BufferPacketCount = mediaRouterModel.BufferPacketCount;
            mediaRouter.BytesSent = mediaRouterModel.BytesSent;
            mediaRouter.Connected = mediaRouterModel.Connected;
            mediaRouter.ConnectionTime = mediaRouterModel.ConnectionTime;
            mediaRouter.HeartBeat = mediaRouterModel.HeartBeat;
            mediaRouter.PacketsSent = mediaRouterModel.PacketsSent;
            mediaRouter.ServerAddress = mediaRouterModel.ServerAddress;
            mediaRouter.ServerType = mediaRouterModel.ServerType;
        }
    }
}
