/*
 * Tracks Media Encoder station and audio capture services as a WCF service finder reports them,
 * and exposes sound-card selection and master volume on top of them. It keeps one client per
 * reported path in two dictionaries. Initialize builds the dictionaries and the finder and
 * subscribes to the finder's add and remove events, and Connect then starts the finder. The add
 * and remove callbacks create or dispose clients under the shared sync lock and raise the matching
 * public event on a thread pool thread. Calls that differ between encoder versions go through
 * abstract members, which subclasses implement for a concrete station client type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MediaCommon.Wcf;
using SmConnect.WcfModels.MediaEncoder423;
using SmConnect.WcfServices.MediaEncoder423;
using SolbeVex.Common.Threading;
using SolbeVex.Common.Wcf.Settings;
using SolbeVex.Common.Wcf.Services.ServiceFinder;

namespace SmConnect.ServiceWrappers
{
    /// <summary>
    /// TService is the station client type; the IDisposable constraint lets Dispose release each
    /// station client directly.
    /// </summary>
    public abstract class MeServiceWrapper<TService> : BaseServiceWrapper, IMeServiceWrapper where TService : IDisposable
    {
        /// <summary>
        /// These strings are compared against the finder's event Type; events of any other type are
        /// logged and otherwise ignored.
        /// </summary>
        private const string STATION_SERVICE_TYPE = "StationService";
        private const string AUDIO_CAPTURE_SERVICE_TYPE = "AudioCaptureDeviceService";
        
        private ClientWcfServiceFinderWrapper meServiceFinder;
        /// <summary>
        /// Station clients are keyed by the path the finder reported, and public stationName
        /// arguments are looked up against these keys.
        /// </summary>
        private Dictionary<string, TService> stationServices;
        /// <summary>
        /// Audio capture clients are keyed by finder path, and GetAudioService resolves soundCardId
        /// arguments against these keys.
        /// </summary>
        private Dictionary<string, AudioCaptureDeviceClientServiceWrapper> audioServices;
        /// <summary>
        /// Dispose sets this under the lock; the finder callbacks check it so that no client is
        /// created or removed after disposal.
        /// </summary>
        private bool disposed;

        protected MeServiceWrapper(Version version)
        {
            this.Version = version;
        }

        public Version Version { get;  private set; }

        /// <summary>
        /// Must run before Connect and before any other member, since they all use the dictionaries
        /// and the finder created here. The handlers are attached here so they are in place before
        /// Connect starts discovery.
        /// </summary>
        public override void Initialize(WcfSettingsFactory wcfSettingsFactory, Guid instanceId)
        {
            base.Initialize(wcfSettingsFactory, instanceId);
            this.stationServices = new Dictionary<string, TService>();
            this.audioServices = new Dictionary<string, AudioCaptureDeviceClientServiceWrapper>();

            this.Logger.LogMessage("Connecting Media Encoder Client");
            this.meServiceFinder = new ClientWcfServiceFinderWrapper();
            this.meServiceFinder.Logger = Logger.GetLogger(this.meServiceFinder);
            this.meServiceFinder.ServiceAdded += this.MeServiceFinderServiceAdded;
            this.meServiceFinder.ServiceRemoved += this.MeServiceFinderServiceRemoved;
        }

        /// <summary>
        /// Starts discovery; from here on ServiceAdded and ServiceRemoved may fire and fill or
        /// drain the dictionaries.
        /// </summary>
        public void Connect()
        {
            this.meServiceFinder.StartUp(wcfSettingsFactory.Create(InstanceId), "WcfServiceFinder");
        }

        public override void Dispose()
        {
            // disposed is set inside the lock, so a finder callback waiting on the lock sees it
            // afterwards and returns without touching the disposed clients.
            using (this.sync.Lock(Constants.LockTimeout))
            {
                this.disposed = true;
                this.meServiceFinder.Dispose();
                foreach (TService stationService in this.stationServices.Values)
                {
                    stationService.Dispose();
                }

                foreach (AudioCaptureDeviceClientServiceWrapper audioService in this.audioServices.Values)
                {
                    audioService.Dispose();
                }
            }
        }

        /// <summary>
        /// Builds a new list under the lock, so callers can enumerate it while cards come and go.
        /// It returns an empty list when no audio capture service is currently held.
        /// </summary>
        public List<SoundCardInfo> GetSoundCards()
        {
            using (this.sync.Lock(Constants.LockTimeout))
            {
                List<SoundCardInfo> soundCards = new List<SoundCardInfo>();
                foreach (AudioCaptureDeviceClientServiceWrapper audioCaptureDeviceService in this.audioServices.Values)
                {
                    soundCards.Add(new SoundCardInfo { Name = audioCaptureDeviceService.Name, Id = audioCaptureDeviceService.Id });
                }

                return soundCards;
            }
        }

        /// <summary>
        /// Reports the device of the first track of the first mount as the station's sound card.
        /// For a station whose mounts are A (tracks 1 and 2) and then B, it returns the DeviceId of
        /// A's track 1. Each missing level (mount list, mount, media, track list, track) throws
        /// InvalidOperationException with its own message, and an unknown station throws one too.
        /// </summary>
        public string GetSoundCard(string stationName)
        {
            if (stationName == null)
            {
                throw new ArgumentNullException("stationName");
            }

            using (this.sync.Lock(Constants.LockTimeout))
            {
                TService stationService = this.GetStationService(stationName);

                string noMountsErrorText = string.Format("The station {0} doesn't have any mounts", stationName);
                if (this.GetMounts(stationService) == null)
                {
                    throw new InvalidOperationException(noMountsErrorText);
                }

                MountModel firstMount = this.GetMounts(stationService).FirstOrDefault();
                if (firstMount == null)
                {
                    throw new InvalidOperationException(noMountsErrorText);
                }

                if (firstMount.Media == null)
                {
                    throw new InvalidOperationException(string.Format(
                        "Mount {0} of station {1} doesn't have any media", firstMount.Name, stationName));
                }

                if (firstMount.Media.Tracks == null)
                {
                    throw new InvalidOperationException(
                        string.Format("Mount {0} of station {1} doesn't have any tracks", firstMount.Name, stationName));
                }

                TrackModel firstTrack = firstMount.Media.Tracks.FirstOrDefault();
                if (firstTrack == null)
                {
                    throw new InvalidOperationException(
                        string.Format("The mount {0} of station {1} doesn't have any tracks", firstMount.Name, stationName));
                }

                return firstTrack.DeviceId;
            }
        }

        /// <summary>
        /// Sets the station's default device first, then points every track of every mount at the
        /// card. For example, a mount M1 with tracks 1 and 2 yields SetAudioDevice(service, M1, [1,
        /// 2], soundCardId). The whole sequence runs under the lock, so finder callbacks wait until
        /// it completes.
        /// </summary>
        public void SetSoundCard(string stationName, string soundCardId)
        {
            if (stationName == null)
            {
                throw new ArgumentNullException("stationName");
            }

            if (soundCardId == null)
            {
                throw new ArgumentNullException("soundCardId");
            }

            using (this.sync.Lock(Constants.LockTimeout))
            {
                TService stationService = this.GetStationService(stationName);
                this.SetDefaultAudioDevice(stationService, soundCardId);

                foreach (MountModel mount in this.GetMounts(stationService))
                {
                    this.SetAudioDevice(stationService, mount.Name, mount.Media.Tracks.Select(t => t.TrackNumber).ToList(), soundCardId);
                }

            }
        }

        /// <summary>
        /// Only the lookup runs under the lock, so the card can be removed between lookup and read.
        /// </summary>
        public double GetMasterVolume(string soundCardId)
        {
            if (soundCardId == null)
            {
                throw new ArgumentNullException("soundCardId");
            }

            AudioCaptureDeviceClientServiceWrapper audioDevice;
            using (this.sync.Lock(Constants.LockTimeout))
                audioDevice = this.GetAudioService(soundCardId);
            return audioDevice.CaptureSettings.Master.Volume;
        }
        /// <summary>
        /// This is a read-modify-write: the settings object is fetched, its Master.Volume is
        /// changed, and the object is assigned back through the CaptureSettings property. As in
        /// GetMasterVolume, only the lookup holds the lock.
        /// </summary>
        public void SetMasterVolume(string soundCardId, double volume)
        {
            if (soundCardId == null)
            {
                throw new ArgumentNullException("soundCardId");
            }

            AudioCaptureDeviceClientServiceWrapper audioDevice;
            using (this.sync.Lock(Constants.LockTimeout))
                audioDevice = this.GetAudioService(soundCardId);

            MediaCommon.Audio.AudioCaptureSettings audioSettings = audioDevice.CaptureSettings;
            if (audioSettings == null)
            {
                throw new InvalidOperationException(string.Format("Cannot retrieve capture settings for the sound card: {0}", soundCardId));
            }

            if (audioSettings.Master == null)
            {
                throw new InvalidOperationException(string.Format("Cannot retrieve master line capture settings for the sound card: {0}", soundCardId));
            }

            audioSettings.Master.Volume = volume;
            audioDevice.CaptureSettings = audioSettings;
        }

        /// <summary>
        /// Each event starts with an empty handler, so raising it needs no null check even when
        /// there are no subscribers.
        /// </summary>
        public event Action<string> StationAdded = (e) => { };

        public event Action<string> StationRemoved = (e) => { };

        public event Action<string> SoundCardAdded = (e) => { };

        public event Action<string> SoundCardRemoved = (e) =>{ };

        /// <summary>
        /// Checks disposed first, then dispatches on e.Type to the station or audio removal path,
        /// all while holding the lock.
        /// </summary>
        private void MeServiceFinderServiceRemoved(object sender, SolbeVex.Common.Wcf.Events.WcfServiceEventArgs e)
        {
            using (this.sync.Lock(Constants.LockTimeout))
            {
                if (this.disposed)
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

        private void MeServiceFinderServiceAdded(object sender, SolbeVex.Common.Wcf.Events.WcfServiceEventArgs e)
        {
            using (this.sync.Lock(Constants.LockTimeout))
            {
                if (this.disposed)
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

        /// <summary>
        /// The client is stored before StartUp, so a path that is already present makes
        /// Dictionary.Add throw before the new client is started. SoundCardAdded is queued to the
        /// thread pool, so subscribers do not run on the callback thread that holds the lock.
        /// </summary>
        private void AddAudioService(string path)
        {
            AudioCaptureDeviceClientServiceWrapper client = new AudioCaptureDeviceClientServiceWrapper();
            client.Logger = Logger.GetLogger(client);

            this.audioServices.Add(path, client);
            client.StartUp(wcfSettingsFactory.Create(InstanceId), path);

            System.Threading.ThreadPool.QueueUserWorkItem(o => this.SoundCardAdded(path));
        }
        /// <summary>
        /// An unknown path makes GetAudioService throw InvalidOperationException before anything
        /// changes. The entry leaves the dictionary before its client is disposed.
        /// </summary>
        private void RemoveAudioService(string path)
        {
            AudioCaptureDeviceClientServiceWrapper client = GetAudioService(path);
            this.audioServices.Remove(path);
            client.Dispose();

            System.Threading.ThreadPool.QueueUserWorkItem(o => this.SoundCardRemoved(path));
        }
        /// <summary>
        /// A null or empty path is logged and skipped. A duplicate path makes Dictionary.Add throw
        /// before StartUpService runs, and StationAdded is raised only after startup has been
        /// called.
        /// </summary>
        private void AddStationService(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                Logger.LogMessage(string.Format("Cannot add a station service, station name is empty"));
                return;
            }

            TService client = this.CreateService();
            this.stationServices.Add(path, client);

            StartUpService(client, this.wcfSettingsFactory.Create(this.InstanceId), path);
            System.Threading.ThreadPool.QueueUserWorkItem(o => this.StationAdded(path));
        }

        /// <summary>
        /// Version-specific hooks: each subclass maps these onto its own station client's calls.
        /// </summary>
        protected abstract void SetAudioDevice(TService stationService, string name, List<int> toList, string soundCardId);

        protected abstract IEnumerable<MountModel> GetMounts(TService stationService);

        protected abstract void SetDefaultAudioDevice(TService stationService, string soundCardId);

        protected abstract void StartUpService(TService stationService, WcfClientSettings settings, string path);

        protected abstract TService CreateService();

        protected abstract void DisposeService(TService stationService);

        /// <summary>
        /// Unlike RemoveAudioService, an unknown or empty path here is only logged, not thrown.
        /// </summary>
        private void RemoveStationService(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                Logger.LogMessage(string.Format("Cannot remove a station service, station name is empty."));
                return;
            }

            if (!stationServices.ContainsKey(path))
            {
                Logger.LogMessage(string.Format("Cannot remove a station service with the name '{0}'. It doesn't exists.", path));
                return;
            }
            TService stationService = this.stationServices[path];
            this.stationServices.Remove(path);
            
            DisposeService(stationService);

            System.Threading.ThreadPool.QueueUserWorkItem(o => this.StationRemoved(path));
        }
        
        /// <summary>
        /// Unknown keys throw InvalidOperationException carrying the key, rather than
        /// KeyNotFoundException. Every caller in this class holds the sync lock when it calls this.
        /// </summary>
        private AudioCaptureDeviceClientServiceWrapper GetAudioService(string id)
        {
            if (id == null)
            {
                throw new ArgumentNullException("id");
            }

            if (!this.audioServices.ContainsKey(id))
            {
                throw new InvalidOperationException(string.Format("Cannot find an audio service with the id:{0}", id));
            }

            return this.audioServices[id];
        }

        /// <summary>
        /// Has the same contract as GetAudioService, but for station clients; callers also hold the
        /// lock.
        /// </summary>
        private TService GetStationService(string stationName)
        {
            if (stationName == null)
            {
                throw new ArgumentNullException("stationName");
            }

            if (!this.stationServices.ContainsKey(stationName))
            {
                throw new InvalidOperationException(string.Format("Cannot find a station service with the name:{0}", stationName));
            }

            return this.stationServices[stationName];
        }
    }
}
