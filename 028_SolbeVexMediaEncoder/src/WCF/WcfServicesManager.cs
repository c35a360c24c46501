/*
 * Keeps one StationService running for each Station in Stations, creating it when a station
 * appears and removing it when the station goes, and re-raises each service's device-change events
 * as its own. Start needs Stations to be set: it subscribes to station add and remove events and
 * then registers the stations already present. Changes to StationServices are made under
 * stationServicesLock, and services are matched to stations by name, so a name can have at most
 * one service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MediaCore.Wcf;
using SolbeVex.MediaEncoder.Config.Local;
using SolbeVex.Common.Initialization;
using SolbeVex.MediaEncoder.Core;
using SolbeVex.Common.Wcf.Proxies;

namespace SolbeVex.MediaEncoder.WCF
{
    /// <summary>
    /// Implemented as a central point for the Media Encoder to communicate with the WCF subsystem.
    /// </summary>
    public class WcfServicesManager : MediaWcfServerManager
    {
        /// <summary>
        /// Lock for StationServices
        /// </summary>
        private readonly object stationServicesLock = new object();

        /// <summary>
        /// Event raised when one of the StationServices raises the AudioDeviceChanged event
        /// </summary>
        public event EventHandler<TrackDeviceEventArgs> AudioDeviceChanged = (c, e) => { };

        /// <summary>
        /// Event raised when one of the StationServices raises the VideoDeviceChanged event
        /// </summary>
        public event EventHandler<TrackDeviceEventArgs> VideoDeviceChanged = (c, e) => { };
        /// <summary>
        /// Raised when any StationService reports a new default audio device, with this manager as
        /// sender.
        /// </summary>
        public event EventHandler<DefaultAudioDeviceEventArgs> DefaultAudioDeviceChanged = (c, e) => { };

        /// <summary>
        /// Collection of Stations to monitor and/or act upon
        /// </summary>
        [RequiredProperty]
        public Stations Stations { get; set; }

        /// <summary>
        /// A collection of StationServices - one per Station.
        /// </summary>
        public List<StationService> StationServices { get; private set; }

        /// <summary>
        /// LocalConfig that WcfServicesManager cares about.
        /// </summary>
        public ILocalConfig LocalConfig
        {
            // Write-only: setting it copies the peak sampling rate and divider, casting each to
            // int; there is no getter.
            set
            {
                peakSamplingRate = (int)value.PeakSamplingRate;
                peakSamplingDivider = (int)value.PeakSamplingDivider;
            }
        }

        /// <summary>
        /// Create a new WcfServicesManager
        /// </summary>
        public WcfServicesManager()
        {
            StationServices = new List<StationService>();
        }

        #region WcfServicesManager Members
        public override void Start()
        {
            base.Start();
            Logger.LogMessage("Listening for changes on Stations");

            // Subscribing before walking the existing stations means a station added in between is
            // not missed; if it is seen twice, the name check in OnStationAdded drops the second.
            Stations.StationAdded += OnStationAdded;
            Stations.StationRemoved += OnStationRemoved;

            // OnStationAdded takes this lock again; C# locks are reentrant on the same thread, so
            // this nesting does not deadlock.
            lock (stationServicesLock)
                foreach (Station station in Stations)
                    OnStationAdded(station);
        }

        public override void Stop()
        {
            base.Stop();
            Logger.LogMessage("Stopping the StationServices");

            // Unsubscribing first stops station events from adding or removing services while the
            // existing ones are being stopped.
            Stations.StationAdded -= OnStationAdded;
            Stations.StationRemoved -= OnStationRemoved;

            lock (stationServicesLock)
            {
                StationServices.ForEach(host =>
                    {
                        // Each service's Stop also detaches it from its station's mount events.
                        host.Stop();
                    });
            }
        }

        private void OnStationAdded(Station station)
        {
            lock (stationServicesLock)
            {
                // The name is the key: a second station with the same name gets no service of its
                // own.
                if (StationServices.Find(s => s.Name == station.Name) != null)
                    return; // The Station was already added

                Logger.LogMessage("Adding Station {0}", station.Name);

                var stationService = new StationService(station);
                // The forwarding handlers and endpoint ids are attached before the host starts, so
                // no device request can arrive while a handler is missing.
                stationService.DefaultAudioDeviceChanged += OnDefaultAudioDeviceChanged;
                stationService.AudioDeviceChanged += OnAudioDeviceChanged;
                stationService.VideoDeviceChanged += OnVideoDeviceChanged;
                stationService.AddEndpointIds(EndpointIds);
                stationService.StartServiceHost();
                StationServices.Add(stationService);

                // The service is announced to ServiceFinder only after its host has started.
                ServiceFinder.AddService("StationService", station.Name);
            }
        }

        private void OnAudioDeviceChanged(object sender, TrackDeviceEventArgs e)
        {
            // Re-raised with this manager as sender, so subscribers do not see which
            // StationService reported it and must use e.StationId; this runs on the thread-pool
            // thread the service queued.
            AudioDeviceChanged(this, e);
        }

        private void OnVideoDeviceChanged(object sender, TrackDeviceEventArgs e)
        {
            VideoDeviceChanged(this, e);
        }

        private void OnDefaultAudioDeviceChanged(object sender, DefaultAudioDeviceEventArgs e)
        {
            DefaultAudioDeviceChanged(this, e);
        }

        private void OnStationRemoved(Station station)
        {
            lock (stationServicesLock)
            {
                Logger.LogMessage("Removing Station {0}", station.Name);

                // Lookup is by name, as in OnStationAdded; a station that never got a service only
                // leaves a log line.
                var stationService = StationServices.FirstOrDefault(s => s.Name == station.Name);
                if (stationService == null)
                    return; // The Station was never added

                // Once these handlers are removed, device requests still queued by the service are
                // no longer forwarded, because the queued lambda reads the event when it runs.
                stationService.DefaultAudioDeviceChanged -= OnDefaultAudioDeviceChanged;
                stationService.AudioDeviceChanged -= OnAudioDeviceChanged;
                stationService.VideoDeviceChanged -= OnVideoDeviceChanged;
                ServiceFinder.RemoveService("StationService", stationService.Name);
                StationServices.Remove(stationService);
                // The service leaves ServiceFinder and the list before it is disposed.
                stationService.Dispose();
            }
        }
        #endregion
    }
}
