/*
 * Keeps the UI's own list of Station objects in step with a StationClientService. Initialize
 * subscribes to the service's added, modified and removed notifications. Each notification becomes
 * an add, an in-place update or a removal of a local Station, with mount data copied by
 * WcfToModelAdapter. The handlers lock the list and log failures instead of letting them escape.
 * The manager raises StationAdded and StationRemoved for the UI and tracks the selected mount.
 * StationClientService and Logger must be assigned before Initialize, and Shutdown detaches the
 * same handlers.
 */
using SolbeVex.Common.Logging.Logger;
using SolbeVex.MediaProxy.Common.WCF;
using SolbeVex.MediaProxy.UI.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeVex.MediaProxy.UI.Managers
{
    public class StationManager
    {
        /// <summary>
        /// Station names are unique here: AddStation rejects a duplicate, and OnStationAdded turns
        /// one into an update. The list object is also the lock used by the handlers and
        /// FindStation.
        /// </summary>
        private readonly List<Station> editableStations = new List<Station>();

        private Mount selectedMount;

        public ILogger Logger { get; set; }

        public StationClientService StationClientService { get; set; }

        /// <summary>
        /// Returns a new array on each call, so callers can iterate it while stations are added or
        /// removed.
        /// </summary>
        public Station[] Stations
        {
            get
            {
                return editableStations.ToArray();
            }
        }

        public Mount SelectedMount
        {
            get
            {
                return selectedMount;
            }
            set
            {
                if (selectedMount == value)
                {
                    return;
                }

                selectedMount = value;
                // Raised only when a different mount is assigned, so reassigning the current one
                // is silent.
                SelectedMountChanged(this, null);
            }
        }

        /// <summary>
        /// Each event starts with an empty delegate, so raising it never needs a null check.
        /// </summary>
        public event StationEventHandler StationAdded = delegate { };

        public event StationEventHandler StationRemoved = delegate { };

        public event EventHandler SelectedMountChanged = delegate { };

        /// <summary>
        /// Must run after StationClientService is assigned; a second call would attach every
        /// handler twice.
        /// </summary>
        public void Initialize()
        {
            StationClientService.StationAdded += OnStationAdded;
            StationClientService.StationModified += OnStationModified;
            StationClientService.StationRemoved += OnStationRemoved;
        }

        public void Shutdown()
        {
            StationClientService.StationAdded -= OnStationAdded;
            StationClientService.StationModified -= OnStationModified;
            StationClientService.StationRemoved -= OnStationRemoved;
        }

        public bool StationExists(string stationName)
        {
            return editableStations.Any(s => s.StationName == stationName);
        }

        public Station FindStation(string stationName)
        {
            lock (editableStations)
            {
                return editableStations.FirstOrDefault(s => s.StationName == stationName);
            }
        }

        /// <summary>
        /// Throws on null and does nothing for a name not in the list. Otherwise it sends only the
        /// name and delay correction to the service.
        /// </summary>
        public void SaveCuepointDelayCorrection(Station station)
        {
            if (station == null)
            {
                throw new ArgumentNullException("station");
            }

            if (StationExists(station.StationName) == false)
            {
                return;
            }

            StationClientService.SaveCuepointDelayCorrection(station.StationName, station.CuePointDelayCorrection);
        }

        /// <summary>
        /// The new Station gets its name and delay correction first, then the adapter fills its
        /// mounts. Only after that is it listed and StationAdded raised, so subscribers see a fully
        /// populated station. A duplicate name throws.
        /// </summary>
        public void AddStation(StationModel station)
        {
            Logger.LogMessage("Adding Station in StationManager: {0}", station.Name);

            if (StationExists(station.Name))
            {
                throw new Exception($"A station being added has the same name as an already existing station (station name = {station.Name})");
            }

            Station editableStation = new Station
            {
                StationName = station.Name,
                CuePointDelayCorrection = station.CuePointDelayCorrection
            };

            WcfToModelAdapter.ModifyStation(editableStation, station);

            editableStations.Add(editableStation);

            StationAdded(this, editableStation);
        }

        public void RemoveStation(StationModel station)
        {
            if (StationExists(station.Name) == false)
            {
                throw new Exception($"The station being removed does not exist (station name = {station.Name})");
            }

            Station editableStationToRemove = editableStations.FirstOrDefault(s => s.StationName == station.Name);
            editableStations.Remove(editableStationToRemove);

            StationRemoved(this, editableStationToRemove);
        }

        /// <summary>
        /// Updates the existing Station in place rather than replacing it, so objects already bound
        /// to it keep receiving property changes.
        /// </summary>
        private void ModifyStation(StationModel station)
        {
            if (StationExists(station.Name) == false)
            {
                throw new Exception($"The station to modify does not exist (station name = {station.Name})");
            }

            WcfToModelAdapter.ModifyStation(editableStations.FirstOrDefault(s => s.StationName == station.Name), station);
        }

        /// <summary>
        /// A notification for a name already held is treated as an update, so a repeated add
        /// refreshes the station instead of failing. Exceptions are logged and swallowed rather
        /// than returned to the service. StationAdded is raised while the lock is still held.
        /// </summary>
        private void OnStationAdded(object sender, StationModel station)
        {
            try
            {
                lock (editableStations)
                {
                    if (StationExists(station.Name))
                    {
                        ModifyStation(station);
                        return;
                    }

                    AddStation(station);
                }
            }
            catch (Exception exception)
            {
                Logger.LogMessage("An error occured adding station {0}", SolbeVex.Common.Logging.LogMessageType.Error, exception, station.Name);
            }
        }

        /// <summary>
        /// Unknown names are ignored, so a removal for a station never added, or already removed,
        /// is a no-op.
        /// </summary>
        private void OnStationRemoved(object sender, StationModel station)
        {
            try
            {
                lock (editableStations)
                {
                    if (StationExists(station.Name))
                    {
                        RemoveStation(station);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.LogMessage("An error occured removing station {0}", SolbeVex.Common.Logging.LogMessageType.Error, exception, station.Name);
            }
        }

        /// <summary>
        /// Modifications for names not yet listed are dropped rather than added.
        /// </summary>
        private void OnStationModified(object sender, StationModel station)
        {
            try
            {
                lock (editableStations)
                {
                    if (StationExists(station.Name))
                    {
                        ModifyStation(station);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.LogMessage("An error occured updating {0}", SolbeVex.Common.Logging.LogMessageType.Error, exception, station.Name);
            }
        }
    }
}
