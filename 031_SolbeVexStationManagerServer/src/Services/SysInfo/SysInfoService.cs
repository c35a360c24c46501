/*
 * Reports this host's add-ins and stations to a sysinfo endpoint on a repeating timer. Start
 * checks that Logger, Config and StationManagerInfoFactory are set, then fires the timer at once
 * and every NotifyPeriod after that. Each tick gets a StationManagerServerInfo from the factory,
 * fills its components and stations under the config reader lock, serializes it to XML and POSTs
 * it. Upload failures are logged and the timer keeps running.
 */
using System;
using System.Globalization;
using System.Threading;
using SolbeVex.Common;
using SolbeVex.Common.SysInfo;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.StationManagerServer.Config;
using SolbeVex.Common.Threading;

namespace SolbeVex.StationManagerServer.Services.SysInfo
{
    public class SysInfoService : IDisposable
    {
        private readonly Timer timer;

        public SysInfoService()
        {
            timer = new Timer(SendSysInfo);

            // This is only the default. Start reads the value once, so changing it after Start has
            // no effect.
            NotifyPeriod = TimeSpan.FromHours(15);
        }

        public void Dispose()
        {
            // The timer is disabled before it is disposed.
            timer.Change(-1, -1);
            timer.Dispose();
        }

        public IStationManagerInfoFactory<StationManagerServerInfo> StationManagerInfoFactory { get; set; }

        public StationManagerConfig Config { get; set; }

        public Guid HostId { get; set; }

        public ILogger Logger { get; set; }

        public TimeSpan NotifyPeriod { get; set; }

        public void Start()
        {
            ValidateDependencies();

            // A due time of zero sends the first report immediately, then one every NotifyPeriod.
            timer.Change(TimeSpan.FromMilliseconds(0), NotifyPeriod);
        }

        private void SendSysInfo(object unused)
        {
            Logger.LogMessage("Calling SysInfo Web Service", LogMessageType.Debug);

            StationManagerServerInfo smInfo = StationManagerInfoFactory.Create(HostId);

            using (new ReaderLock(Config.SyncRoot))
            {
                foreach (AddInConfig addInConfig in Config.AddIns)
                {
                    // Add-in names are sent in lower case.
                    smInfo.Components.Add(new ComponentInfo { Type = addInConfig.Name.ToLower(), Version = addInConfig.Version.ToString() });
                }

                foreach (StationConfig s in Config.Stations)
                {
                    // The invariant culture formats the number the same way whatever the host
                    // culture is.
                    smInfo.Stations.Add(new StationInfo { Id = s.Id.ToString(CultureInfo.InvariantCulture) });
                }
            }

            // Only the serialization and the upload are inside the try, so an exception raised
            // earlier in the tick is not caught here.
            string serviceAddress = Config.GetServiceEndpoint("sysinfo-server");

            try
            {
                var xml = Utilities.ToXmlString(smInfo);

                Utilities.UploadString(serviceAddress, "POST", "application/vnd.alredor.stationmanager.sysinfo+xml", xml);
            }
            catch (Exception ex)
            {
                Logger.LogMessage("SysInfo Web Service call failed ({0})", LogMessageType.Error, ex, serviceAddress);
            }
        }

        private void ValidateDependencies()
        {
            CheckNull(Logger, "Logger");
            CheckNull(Config, "StationManagerConfig");
            CheckNull(StationManagerInfoFactory, "StationManagerInfoFactory");
        }

        private static void CheckNull(object dependency, string name)
        {
            if (dependency == null)
            {
                // Names the missing dependency, so the first unset one in the check order is the
                // one reported.
                throw new NotSupportedException(string.Format("A non-null {0} must be set on the SysInfoService instance before trying to start it.", name));
            }
        }
    }
}
