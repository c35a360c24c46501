/*
 * Binds MeServiceWrapper to the MediaEncoder423 station client. Each hook passes straight through
 * to the matching MeStationService call, and track-device assignment goes through
 * SetDeviceOnTrack.
 */
using System;
using System.Collections.Generic;
using MediaCommon.Wcf;
using SmConnect.WcfModels.MediaEncoder423;
using SmConnect.WcfServices.MediaEncoder423;
using SolbeVex.Common.Wcf.Settings;

namespace SmConnect.ServiceWrappers
{
    public class MeServiceWrapper423 : MeServiceWrapper<MeStationService>
    {
        public MeServiceWrapper423(Version version) : base(version)
        {
        }

        /// <summary>
        /// Receives one mount name and that mount's track numbers per call from SetSoundCard.
        /// </summary>
        protected override void SetAudioDevice(MeStationService stationService, string name, List<int> toList, string soundCardId)
        {
            stationService.SetDeviceOnTrack(name, toList, soundCardId);
        }

        protected override IEnumerable<MountModel> GetMounts(MeStationService stationService)
        {
            return stationService.Mounts;
        }

        protected override void SetDefaultAudioDevice(MeStationService stationService, string soundCardId)
        {
            stationService.SetDefaultAudioDevice(soundCardId);
        }

        protected override void StartUpService(MeStationService stationService, WcfClientSettings settings, string path)
        {
            stationService.StartUp(settings, path);
        }

        /// <summary>
        /// The logger is attached at creation because the base class stores the client and then
        /// calls StartUpService right away.
        /// </summary>
        protected override MeStationService CreateService()
        {
            MeStationService client = new MeStationService();
            client.Logger = Logger.GetLogger(client);
            return client;
        }

        protected override void DisposeService(MeStationService stationService)
        {
            stationService.Dispose();
        }
    }
}
