/*
 * Polls an events endpoint over HTTP on a one-shot timer, deserializes the XML reply into
 * StationManagerEvents and acts on each event it holds. Start arms the timer once, and each
 * GetEvents run re-arms it in its finally block only while polling is true, so polls never overlap
 * and a failed poll still schedules the next one. Stop and Dispose clear that flag under the same
 * lock. The LastID from each reply is sent back as lastevent on the next request. A station
 * restart event ends the process, and an uploadrawlogfiles event resolves the station name from
 * the config and passes a time range to LogUploader.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Linq;
using System.Threading;
using SolbeVex.Common;
using SolbeVex.StationManagerServer.Config;
using SolbeVex.StationManagerServer.Services.SysInfo;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Initialization;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Threading;

namespace SolbeVex.StationManagerServer.Services
{
    public class EventService : IDisposable
    {
        /// <summary>
        /// Events act only when their Type equals this value; any other event is logged as
        /// unsupported.
        /// </summary>
        private const string STATION_EVENT_TYPE = "station";

        private Timer timer;
        /// <summary>
        /// Stays -1 until the first reply is deserialized, then takes that reply's LastID.
        /// </summary>
        private int lastEventId;
        private readonly object timerLock = new object();
        /// <summary>
        /// GetEvents reads this under timerLock before it re-arms, so a poll already in flight
        /// cannot restart the timer after Stop or Dispose.
        /// </summary>
        private bool polling;

        [RequiredProperty]
        public StationManagerConfig Config { get; set; }

        [RequiredProperty]
        public ILogger Logger { get; set; }

        public TimeSpan PollingPeriod { get; set; }

        [RequiredProperty]
        public LogUploader LogUploader { get; set; }

        public EventService()
        {
            // Created with no due time, so it never fires until Start calls Change.
            timer = new Timer(GetEvents);
            lastEventId = -1;
        }

        public void Dispose()
        {
            lock (timerLock)
            {
                polling = false;
                timer.Dispose();
            }
        }

        public void Start()
        {
            // Runs before the lock and the timer arming, so if the check throws, polling stays
            // off.
            InitializationCheck.DependenciesSet(this);
            lock (timerLock)
            {
                polling = true;
                // A period of -1 ms makes the timer fire only once per arming. With a
                // PollingPeriod of 30 s and a 5 s request, about 35 s pass between request starts.
                timer.Change(PollingPeriod, TimeSpan.FromMilliseconds(-1));
            }
        }

        /// <summary>
        /// A poll already running when this is called does not re-arm the timer when it ends.
        /// </summary>
        public void Stop()
        {
            lock (timerLock)
            {
                polling = false;
                // A due time and period of -1 disable the timer.
                timer.Change(-1, -1);
            }
        }

        private void GetEvents(object o)
        {
            string baseUrl = Config.GetServiceEndpoint("events");

            Logger.LogMessage("Fetching events from {0}, LastEventId: {1}", baseUrl, lastEventId);

            try
            {
                string logins = string.Empty;

                using (new ReaderLock(Config.SyncRoot))
                {
                    string authToken = Config.GetAuthToken();

                    if (!string.IsNullOrEmpty(authToken))
                    {
                        logins = string.Format("logins={0}&", authToken);
                    }
                }

                // With token T and lastEventId -1 this gives
                // base?logins=T&lastevent=-1&version=1.0. With no token, the logins part is left
                // out.
                string url = string.Format("{0}?{1}lastevent={2}&version=1.0", baseUrl, logins, lastEventId);
                XmlSerializer serializer = new XmlSerializer(typeof(StationManagerEvents));

                // Given a URL, XmlTextReader fetches the reply itself, and DTDs in it are ignored.
                using (XmlReader reader = new XmlTextReader(url) { DtdProcessing = DtdProcessing.Ignore })
                {
                    StationManagerEvents events = (StationManagerEvents)serializer.Deserialize(reader);
                    ProcessEvents(events);
                }
            }
            catch (Exception ex)
            {
                // Fetch, parse and handling errors all end here and are only logged. A fetch or
                // parse failure leaves lastEventId unchanged, so the next poll asks for the same
                // events again.
                Logger.LogMessage("Failed while processing Service Events ({0})", LogMessageType.Error, ex, baseUrl);
            }
            finally
            {
                // Re-arming happens after both success and failure.
                lock (timerLock)
                {
                    if (polling)
                        timer.Change(PollingPeriod, TimeSpan.FromMilliseconds(-1));
                }
            }
        }

        private void ProcessEvents(StationManagerEvents events)
        {
            // This is set before any event is handled, so an event that throws is not requested
            // again.
            lastEventId = events.LastId;

            foreach (StationManagerEvent stationManagerEvent in events.Events)
            {
                bool isStationEvent = stationManagerEvent.Type == STATION_EVENT_TYPE;

                // Both restart and restartstreams end the process with exit code -1, and any later
                // events in the same reply are not handled.
                if ((stationManagerEvent.Action == "restart" || stationManagerEvent.Action == "restartstreams") && isStationEvent)
                {
                    Logger.LogMessage("Event restart: Quitting StationManager");
                    Environment.Exit(-1);
                }
                else if (stationManagerEvent.Action == "uploadrawlogfiles" && isStationEvent)
                {
                    UploadLogFiles(stationManagerEvent);
                }
                else
                {
                    Logger.LogMessage("Unsupported event - Type:{0} Action:{1} Value:{2}", LogMessageType.Warning, stationManagerEvent.Type, stationManagerEvent.Action, stationManagerEvent.Value);
                }
            }
        }

        private void UploadLogFiles(StationManagerEvent stationManagerEvent)
        {
            string stationName = GetStationNameById(stationManagerEvent.TypeId);

            if (string.IsNullOrEmpty(stationName))
            {
                Logger.LogMessage("Event uploadrawlogfiles: Could not find station Id {0}", stationManagerEvent.TypeId);
                return;
            }

            Logger.LogMessage("Event uploadrawlogfiles: Sending log files for station {0}", stationName);

            // Value must hold two Unix timestamps in seconds, start first, such as 100;200.
            string[] dates = stationManagerEvent.Value.Split(';');
            DateTime startDate = GetDateTimeFromTimestamp(long.Parse(dates[0]));
            DateTime endDate = GetDateTimeFromTimestamp(long.Parse(dates[1]));

            LogUploader.SendLogs(stationName, startDate, endDate);
        }

        private string GetStationNameById(int stationId)
        {
            using (new ReaderLock(Config.SyncRoot))
            {
                StationConfig station = Config.Stations.FirstOrDefault(s => s.Id == stationId);

                // Returns null when no station has this Id, and the first match when several do.
                return station == null ? null : station.Name;
            }
        }

        private DateTime GetDateTimeFromTimestamp(long timestamp)
        {
            // The seconds are converted, then shifted to local time.
            return UnixDateTime.Convert(timestamp, UnixDateTimeUnit.Seconds).DateTime.ToLocalTime();
        }
    }
}
