/*
 * Reports the health of all stations through two timers. The QoS timer calls Monitor, which scans
 * running stations and their mounts and raises Heartbeat with ERROR, WARNING or HEALTHY. The
 * status timer calls Status, which logs each mount's connection, streaming, audio level and error
 * state. StationList and Logger must be set before Start, and Stop must follow Start because it
 * disposes the timers Start creates.
 */
using System;
using System.Threading;

using MediaCommon.Streamer;

using SolbeVex.Common;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Component.Server.AddIn.AddInViews.V2000.Data;
using LogMessageType = SolbeVex.Common.Logging.LogMessageType;

namespace SolbeVex.MediaEncoder.Core
{
    public class QosEngine
    {
        public event EventHandler<AddInStatusEventArgs> Heartbeat = delegate { };

        private Timer statusTimer;
        private Timer qosTimer;

        public ILogger Logger { get; set; }

        public Stations StationList { get; set; }

        public void Start()
        {
            statusTimer = new Timer(Status, null, GlobalConfig.QosStatusInterval, GlobalConfig.QosStatusInterval);
            qosTimer = new Timer(Monitor, null, GlobalConfig.QosIntervalMs, GlobalConfig.QosIntervalMs);
            
            Logger.LogMessage("QoS: Starting QOS engine");
        }

        public void Stop()
        {
            Logger.LogMessage("QoS: Stopping QOS engine...");
            qosTimer.Dispose();
            statusTimer.Dispose();
        }

        private void Monitor(object unused)
        {
            try
            {
                bool problemsOccured = false;
                bool warningsOccurred = false;

                foreach (Station station in StationList)
                {
                    if (!station.IsRunning) continue;

                    foreach (MountPoint mount in station.MountPointList)
                    {
                        // ApplyMountChanges brackets its changes with BeginUpdate and EndUpdate,
                        // and a mount flagged as updating does not count toward the status.
                        if (mount.IsUpdating) continue;

                        problemsOccured |= mount.ErrorOccured;
                        warningsOccurred |= mount.ConnectionStatus == ConnectionStatus.Connecting;

                        // Any error settles the result as ERROR, so scanning stops at the first
                        // one. Connecting mounts only matter when no error is found: one
                        // Connecting mount and none in error gives WARNING.
                        if (problemsOccured) break;
                    }

                    if (problemsOccured) break;
                }

                AddInStatus status = problemsOccured ? AddInStatus.ERROR :
                                     warningsOccurred ? AddInStatus.WARNING : AddInStatus.HEALTHY;

                Heartbeat(this, new AddInStatusEventArgs(status));
            }
            catch (Exception error)
            {
                Logger.LogMessage("QoS: {0}", LogMessageType.Error, error, Utilities.GetExceptionMessage(error));
            }
        }

        private void Status(object o )
        {
            foreach (Station station in StationList)
            {
                foreach(MountPoint mount in station.MountPointList)
                    Logger.LogMessage("QoS: {0} Connection: {1} Streaming:{2} Audio Level Status:{3} Error building graph:{4}", LogMessageType.Info, 
                        mount.Name, mount.ConnectionStatus, mount.IsStreaming, mount.AudioStatus, mount.ErrorOccured);
            }
        }
    }
}
