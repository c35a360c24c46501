/*
 * Exposes the station list over WCF, with role checks on its members. Clients read a snapshot of
 * every station and its mounts copied into model objects, start or abort profanity filtering on a
 * station named by the caller, and save a cue point delay correction to the local config. The
 * station list and the config manager are the instances the controller creates and passes in.
 */
using System.Collections.Generic;
using SolbeVex.Common.Wcf.Attributes;
using SolbeVex.Common.Wcf.Proxies;
using SolbeVex.MediaProxy.Common.WCF;
using SolbeVex.MediaProxy.Core;
using SolbeVex.MediaProxy.Config;
using System;
using SolbeVex.Common;
using System.Linq;
using System.Net;
using System.Security.Permissions;
using System.ServiceModel;
using WindowsSignIn;

namespace SolbeVex.MediaProxy.WCF
{
    /// <summary>
    /// A single instance serves every call and calls may run concurrently, so any shared state
    /// needs its own locking. UseSynchronizationContext set to false keeps calls from being
    /// marshalled to a captured context.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    [ErrorHandlerBehavior()]
    [EnforcePrincipalPermissions]
    public class StationService : WcfServerProxy<IStationService>, IStationService
    {
        private readonly Stations stations;
        private readonly LocalConfigManager localConfigManager;
        /// <summary>
        /// Static, so it is shared by every StationService instance; within this class only the
        /// Stations getter takes it.
        /// </summary>
        private static readonly object syncRoot = new object();

        public StationService(Stations stations, LocalConfigManager localConfigManager)
        {
            // Registers this object as the service implementation under the relative path
            // StationService.
            Service = this;
            Path = "StationService";
            this.stations = stations;
            this.localConfigManager = localConfigManager;
        }

        public void Open()
        {
        }

        public void Close()
        {
        }

        public void CheckPulse()
        {
        }

        public List<StationModel> Stations
        {
            [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Administrators")]
            [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Users")]
            [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Screeners")]
            get
            {
                lock (syncRoot)
                {
                    // Builds the models under the lock, so two callers never build snapshots at
                    // once. The models hold copied values, not live Station objects.
                    return stations.Cast<Station>().Select(station => CreateModel(station)).ToList();
                }
            }
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Screeners")]
        public void StartProfanityFiltering(string stationName, TimeSpan delay)
        {
            // Uses the first station whose name matches exactly (ordinal, case-sensitive) and
            // stops there; an unknown name does nothing and reports nothing.
            foreach (Station station in stations)
            {
                if (station.Name != stationName)
                {
                    continue;
                }

                station.StartProfanityFiltering(delay);
                return;
            }
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Screeners")]
        public void AbortProfanityFiltering(string stationName)
        {
            foreach (Station station in stations)
            {
                if (station.Name != stationName)
                {
                    continue;
                }

                station.AbortProfanityFiltering();
                return;
            }
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Administrators")]
        public void SaveCuepointDelayCorrection(string stationName, TimeSpan newDelayCorrection)
        {
            // Stores the correction under the given name and saves the config immediately; the
            // station list is not consulted.
            localConfigManager.SetCuePointDelayCorrection(stationName, newDelayCorrection);
            localConfigManager.SaveConfig();
        }

        private static StationModel CreateModel(Station station)
        {
            // A null station gives a null model; otherwise the profanity settings are copied and
            // one mount model is added per mount, in list order.
            if (station == null)
            {
                return null;
            }

            var output = new StationModel
            {
                Name = station.Name,
                Id = station.Id,
                ProfanityEnabled = station.ProfanityEnabled,
                ProfanityMethod = station.ProfanityMethod,
                ProfanityContent = station.ProfanityContent,
                ProfanityDurationTime = station.ProfanityDurationTime,
                ProfanityReactionTime = station.ProfanityReactionTime,
                ProfanityRemainingTime = station.ProfanityRemainingTime,
                IsProfanityFiltering = station.IsProfanityFiltering,
                PlayerBufferTime = station.PlayerBufferTime,
                CuePointDelayCorrection = station.CuePointDelayCorrection
            };
            // MountPoints is filled with Add, so StationModel must create that list itself.
            foreach (MountPoint mounPoint in station.MountPointList)
            {
                output.MountPoints.Add(CreateModel(station, mounPoint));
            }

            return output;
        }

        private static MountModel CreateModel(Station owner, MountPoint mount)
        {
            // A null mount or a null owner gives a null model. Source, Multiplexer and Router use
            // nested initializers without new, so they fill objects that MountModel must already
            // create. UpdateTime, AdLookupUrl and CuePointDelayCorrection come from the owning
            // station, and a disabled now-playing or ad lookup feature is shown as "Disabled"
            // instead of its URL.
            if (mount == null || owner == null)
            {
                return null;
            }

            return new MountModel
            {
                Id = mount.Id,
                Name = mount.Name,
                Online = mount.Online,
                Status = mount.GetStatus(),
                UpdateTime = owner.UpdateTime,
                Source =
                {
                    ServerType = SolbeVex.Common.Utilities.ToString(mount.Server.EncoderType),
                    // A plain copy: under Mono IPAddress.Any and Loopback are of a read-only
                    // subclass that the WCF serializer refuses.
                    ServerEndpoint = new IPEndPoint(new IPAddress(mount.Server.SourceServerEndpoint.Address.GetAddressBytes()), mount.Server.SourceServerEndpoint.Port),
                    EncoderVersion = mount.Server.EncoderVersion,
                    StartTime = mount.Server.StartTime,
                    ContentType = SolbeVex.Common.Utilities.ToString(mount.Processor.ContentType),
                    Connected = mount.Processor.IsRunning,
                    BytesRead = mount.Processor.BytesRead,
                    PacketsRead = mount.Processor.PacketsRead
                },
                Multiplexer =
                {
                    OutputType = mount.Multiplexer.ContainerType.ToString(),
                    NowPlayingUrl = mount.NowPlayingEnabled ? mount.NowPlayingUrl : "Disabled",
                    AdLookupUrl = owner.AdLookupEnabled ? owner.AdLookupUrl : "Disabled",
                    CuepointType = mount.CuepointType.ToString().ToLower(),
                    CuePointDelayCorrection = owner.CuePointDelayCorrection,
                    MediaDriftTime = mount.Throttle.MediaDriftTime,
                    MachineDriftTime = mount.Throttle.MachineDriftTime,
                    InternalTime = mount.Throttle.InternalTime,
                    CuePointsSent = mount.Multiplexer.CuePointsSent,
                    MediaReplacementStatus = mount.Multiplexer.MediaReplacementStatus,
                    MediaReplacementFilename = mount.Multiplexer.MediaReplacementFilename
                },
                Router =
                {
                    ServerType = "Media Relay (" + SolbeVex.Common.Utilities.ToString(mount.Router.TransportType) + ")",
                    ServerAddress = mount.Router.CurrentMediaRelayInfo,
                    HeartBeat = mount.Router.HeartBeat,
                    ConnectionTime = mount.Router.ConnectionTime,
                    Connected = mount.Router.IsUp,
                    BytesSent = mount.Router.BytesSent,
                    PacketsSent = mount.Router.PacketsSent                    
                },
                PreviewUrl = mount.HttpPreviewServer.PreviewUrl,
                PreviewType = SolbeVex.Common.Utilities.ToString(mount.HttpPreviewServer.ContentType)
            };
        }
    }
}
