/*
 * Keeps media encoder station services and audio capture device services that a WCF service finder
 * discovers, with one client wrapper per discovered path in two dictionaries. Initialize creates
 * the dictionaries and subscribes to the finder's added and removed events. Connect then starts
 * the finder, so Initialize must run first. The finder handlers create or dispose wrappers while
 * holding the shared sync lock, then queue the matching StationAdded, StationRemoved,
 * SoundCardAdded or SoundCardRemoved event onto a thread-pool thread. Public methods look wrappers
 * up under the same lock to read or change a station's sound card and a card's master volume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MediaCommon.Audio;
using SmConnect.WcfModels.MediaEncoder441;
using SmConnect.WcfServices.MediaEncoder441;
using SolbeVex.Common.Wcf.Events;
using SolbeVex.Common.Wcf.Services.ServiceFinder;
using SolbeVex.Common.Wcf.Settings;

namespace SmConnect.ServiceWrappers
{
    public class MeServiceWrapper441 : BaseServiceWrapper, IMeServiceWrapper
    {
        #region Constants, fields

        /// <summary>
        /// Finder service types that this class handles. Added or removed events whose Type matches
        /// neither are logged and otherwise ignored.
        /// </summary>
        private const string STATION_SERVICE_TYPE = "StationService";
        private const string AUDIO_CAPTURE_SERVICE_TYPE = "AudioCaptureDeviceService";

        private ClientWcfServiceFinderWrapper meServiceFinder;
        /// <summary>
        /// Keyed by the path the finder reports. GetStationService treats this path as the station
        /// name.
        /// </summary>
        private Dictionary<string, MeStationService> stationServices;
        /// <summary>
        /// Keyed by the finder path, which GetAudioService and the volume methods take as the sound
        /// card id.
        /// </summary>
        private Dictionary<string, AudioCaptureDeviceClientServiceWrapper> audioServices;
        /// <summary>
        /// Set by Dispose while the lock is held. Both finder handlers check it first, so events
        /// that arrive afterwards change nothing.
        /// </summary>
        private bool disposed;

        #endregion

        #region .ctor

        public MeServiceWrapper441(Version version)
        {
            Version = version;
        }
        #endregion

        #region Public properties

        public Version Version { get; private set; }

        #endregion

        #region Events

        /// <summary>
        /// Each event starts with an empty handler, so the queued calls below never invoke a null
        /// delegate.
        /// </summary>
        public event Action<string> StationAdded = e => { };
        public event Action<string> StationRemoved = e => { };
        public event Action<string> SoundCardAdded = e => { };
        public event Action<string> SoundCardRemoved = e => { };

        #endregion

        #region Abstract methods implementation

        public override void Initialize(WcfSettingsFactory wcfSettingsFactory, Guid instanceId)
        {
            // Runs the base initialization first, because the code below uses Logger and later
            // calls use wcfSettingsFactory and InstanceId.
            base.Initialize(wcfSettingsFactory, instanceId);
            
            // The dictionaries are created before the handlers are attached, so a handler never
            // sees a null dictionary.
            stationServices = new Dictionary<string, MeStationService>();
            audioServices = new Dictionary<string, AudioCaptureDeviceClientServiceWrapper>();

            Logger.LogMessage("Connecting Media Encoder Client");

            meServiceFinder = new ClientWcfServiceFinderWrapper();
            meServiceFinder.Logger = Logger.GetLogger(meServiceFinder);
            meServiceFinder.ServiceAdded += MeServiceFinderServiceAdded;
            meServiceFinder.ServiceRemoved += MeServiceFinderServiceRemoved;
        }

        public void Connect()
        {
            // Throws NullReferenceException if Initialize has not run, because meServiceFinder is
            // still null then.
            meServiceFinder.StartUp(wcfSettingsFactory.Create(InstanceId), "WcfServiceFinder");
        }

        public override void Dispose()
        {
            using (sync.Lock(Constants.LockTimeout))
            {
                // The flag is set inside the lock before anything is disposed. Any finder handler
                // waiting on the lock returns once it gets in and does not touch disposed
                // wrappers. The dictionaries are not cleared.
                disposed = true;
                meServiceFinder.Dispose();

                foreach (var stationService in stationServices.Values)
                {
                    stationService.Dispose();
                }

                foreach (var audioService in audioServices.Values)
                {
                    audioService.Dispose();
                }
            }
        }

        public List<SoundCardInfo> GetSoundCards()
        {
            using (sync.Lock(Constants.LockTimeout))
            {
                // Builds a new list on each call, so later changes to the dictionary do not affect
                // the caller's copy. With no cards discovered, the list is empty.
                var result = new List<SoundCardInfo>();

                foreach (var service in audioServices.Values)
                {
                    result.Add(new SoundCardInfo { Name = service.Name, Id = service.Id });
                }

                return result;
            }
        }

        public string GetSoundCard(string stationName)
        {
            if (stationName == null)
            {
                throw new ArgumentNullException("stationName");
            }

            using (sync.Lock(Constants.LockTimeout))
            {
                // Throws InvalidOperationException for a name that is not a known station path.
                var stationService = GetStationService(stationName);

                var message = string.Format("The station {0} doesn't have any mounts", stationName);

                if (GetMounts(stationService) == null)
                {
                    throw new InvalidOperationException(message);
                }

                // Only the first mount counts. For mounts A (tracks 1, 2) and B, the result is the
                // DeviceId of A's track 1.
                var mount = GetMounts(stationService).FirstOrDefault();

                if (mount == null)
                {
                    throw new InvalidOperationException(message);
                }

                if (mount.Media == null)
                {
                    throw new InvalidOperationException(string.Format("Mount {0} of station {1} doesn't have any media", mount.Name, stationName));
                }

                if (mount.Media.Tracks == null)
                {
                    throw new InvalidOperationException(string.Format("Mount {0} of station {1} doesn't have any tracks", mount.Name, stationName));
                }

                var track = mount.Media.Tracks.FirstOrDefault();

                if (track == null)
                {
                    throw new InvalidOperationException(string.Format("The mount {0} of station {1} doesn't have any tracks", mount.Name, stationName));
                }

                return track.DeviceId;
            }
        }

        public void SetSoundCard(string stationName, string soundCardId)
        {
            if (stationName == null)
                throw new ArgumentNullException("stationName");

            if (soundCardId == null)
                throw new ArgumentNullException("soundCardId");

            using (sync.Lock(Constants.LockTimeout))
            {
                var stationService = GetStationService(stationName);

                // The station's default device is set first, and then the device is set for each
                // mount.
                SetDefaultAudioDevice(stationService, soundCardId);

                foreach (var mount in GetMounts(stationService))
                {
                    // Each mount gets the card for all of its track numbers at once. For example,
                    // mount "m1" with tracks 1 and 3 leads to SetAudioDevice("m1", [1, 3],
                    // soundCardId).
                    SetAudioDevice(stationService, mount.Name, mount.Media.Tracks.Select(t => t.TrackNumber).ToList(), soundCardId);
                }
            }
        }

        /// <summary>
        /// Only the lookup runs under the lock. A card removed concurrently can still be returned, or can throw
        /// "cannot find".
        /// </summary>
        public double GetMasterVolume(string soundCardId)
        {
            if (soundCardId == null) throw new ArgumentNullException("soundCardId");

            AudioCaptureDeviceClientServiceWrapper service;
            using (sync.Lock(Constants.LockTimeout))
                service = GetAudioService(soundCardId);
            return service.CaptureSettings.Master.Volume;
        }

        public void SetMasterVolume(string soundCardId, double volume)
        {
            if (soundCardId == null) throw new ArgumentNullException("soundCardId");

            AudioCaptureDeviceClientServiceWrapper service;
            using (sync.Lock(Constants.LockTimeout))
                service = GetAudioService(soundCardId);

            // This read-modify-write runs outside the lock, like GetMasterVolume.
            var captureSettings = service.CaptureSettings;
            if (captureSettings == null)
                throw new InvalidOperationException(string.Format("Cannot retrieve capture settings for the sound card: {0}", soundCardId));
            if (captureSettings.Master == null)
                throw new InvalidOperationException(string.Format("Cannot retrieve master line capture settings for the sound card: {0}", soundCardId));

            captureSettings.Master.Volume = volume;
            // Writes the whole settings object back through the setter. Only Master.Volume differs
            // from what was read.
            service.CaptureSettings = captureSettings;
        }
        #endregion

        #region Event Handlers

        void MeServiceFinderServiceRemoved(object sender, WcfServiceEventArgs e)
        {
            using (sync.Lock(Constants.LockTimeout))
            {
                // After Dispose, the event is dropped, so no new wrapper is started and nothing is
                // disposed twice.
                if (disposed)
                {
                    return;
                }

                Logger.LogMessage("Me Service Removed: {0} {1}", e.Type, e.Path);

                if (e.Type == STATION_SERVICE_TYPE)
                {
                    RemoveStationService(e.Path);
                }
                else if (e.Type == AUDIO_CAPTURE_SERVICE_TYPE)
                {
                    RemoveAudioService(e.Path);
                }
            }
        }

        private void MeServiceFinderServiceAdded(object sender, WcfServiceEventArgs e)
        {
            using (sync.Lock(Constants.LockTimeout))
            {
                // The same disposed guard as in the removed handler. Without it, a late event
                // could create a wrapper that no one disposes.
                if (disposed)
                {
                    return;
                }

                Logger.LogMessage("Me Service Added: {0} {1}", e.Type, e.Path);

                if (e.Type == STATION_SERVICE_TYPE)
                {
                    AddStationService(e.Path);
                }
                else if (e.Type == AUDIO_CAPTURE_SERVICE_TYPE)
                {
                    AddAudioService(e.Path);
                }
            }
        }
        #endregion

        #region Helpers

        private void AddAudioService(string path)
        {
            // The wrapper is added to the dictionary before StartUp, so it is findable as soon as
            // it exists. A duplicate path makes Dictionary.Add throw before StartUp, and the
            // exception leaves through the finder handler.
            var audioService = new AudioCaptureDeviceClientServiceWrapper();
            audioService.Logger = Logger.GetLogger(audioService);
            audioServices.Add(path, audioService);
            audioService.StartUp(wcfSettingsFactory.Create(InstanceId), path);

            // The event is queued, not raised directly. Subscribers therefore run on a pool
            // thread, not inside the locked section of this handler.
            ThreadPool.QueueUserWorkItem((o) => SoundCardAdded(path));
        }

        private void RemoveAudioService(string path)
        {
            // Unlike station removal, an unknown path throws InvalidOperationException here
            // instead of being logged.
            var audioService = GetAudioService(path);
            // The entry is removed before Dispose, so the dictionary holds no disposed wrapper.
            audioServices.Remove(path);
            audioService.Dispose();

            ThreadPool.QueueUserWorkItem((o) => SoundCardRemoved(path));
        }

        private void AddStationService(string path)
        {
            // A null or empty path is logged and skipped. No wrapper is created and no
            // StationAdded is raised.
            if (string.IsNullOrEmpty(path))
            {
                Logger.LogMessage(string.Format("Cannot add a station service, station name is empty"));
                return;
            }

            var stationService = CreateService();
            stationService.Logger = Logger.GetLogger(stationService);
            // A station path that is already present makes Dictionary.Add throw ArgumentException
            // before the new wrapper is started.
            stationServices.Add(path, stationService);
            StartUpService(stationService, wcfSettingsFactory.Create(InstanceId), path);

            ThreadPool.QueueUserWorkItem((o) => StationAdded(path));
        }

        private void RemoveStationService(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                Logger.LogMessage(string.Format("Cannot remove a station service, station name is empty."));
                return;
            }

            // Removing an unknown station is logged and ignored, so a repeated removed event is
            // harmless.
            if (!stationServices.ContainsKey(path))
            {
                Logger.LogMessage(string.Format("Cannot remove a station service with the name '{0}'. It doesn't exists.", path));
                return;
            }

            var stationService = stationServices[path];

            stationServices.Remove(path);
            DisposeService(stationService);

            // Subscribers get the event only after the wrapper is removed and disposed.
            ThreadPool.QueueUserWorkItem((o) => StationRemoved(path));
        }

        /// <summary>
        /// Callers hold the sync lock, because the dictionary is not read safely without it. String
        /// keys match by the dictionary's default comparer, which is exact and case-sensitive.
        /// </summary>
        private AudioCaptureDeviceClientServiceWrapper GetAudioService(string id)
        {
            if (id == null)
            {
                throw new ArgumentNullException("id");
            }

            if (!audioServices.ContainsKey(id))
            {
                throw new InvalidOperationException(string.Format("Cannot find an audio service with the id:{0}", id));
            }

            return audioServices[id];
        }

        /// <summary>
        /// Same lookup rules as GetAudioService. A null name throws ArgumentNullException, and an
        /// unknown name throws InvalidOperationException.
        /// </summary>
        private MeStationService GetStationService(string stationName)
        {
            if (stationName == null)
            {
                throw new ArgumentNullException("stationName");
            }

            if (!stationServices.ContainsKey(stationName))
            {
                throw new InvalidOperationException(string.Format("Cannot find a station service with the name:{0}", stationName));
            }

            return stationServices[stationName];
        }

        /// <summary>
        /// toList holds the track numbers of the mount that receive the card. The call is forwarded
        /// unchanged.
        /// </summary>
        protected void SetAudioDevice(MeStationService stationService, string name, List<int> toList, string soundCardId)
        {
            stationService.SetAudioDevice(name, toList, soundCardId);
        }

        /// <summary>
        /// Returns whatever Mounts yields, which may be null. GetSoundCard checks for that.
        /// </summary>
        protected IEnumerable<MountModel> GetMounts(MeStationService stationService)
        {
            return stationService.Mounts;
        }

        protected void SetDefaultAudioDevice(MeStationService stationService, string soundCardId)
        {
            stationService.SetDefaultAudioDevice(soundCardId);
        }

        protected void StartUpService(MeStationService stationService, WcfClientSettings settings, string path)
        {
            stationService.StartUp(settings, path);
        }

        /// <summary>
        /// Returns a new, unstarted wrapper. AddStationService sets its logger and starts it
        /// through StartUpService.
        /// </summary>
        protected MeStationService CreateService()
        {
            return new MeStationService();
        }

        /// <summary>
        /// Called by RemoveStationService after the wrapper has left the dictionary.
        /// </summary>
        protected void DisposeService(MeStationService stationService)
        {
            stationService.Dispose();
        }

        #endregion
    }
}
