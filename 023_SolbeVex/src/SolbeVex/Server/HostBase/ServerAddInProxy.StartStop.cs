namespace SolbeVex.Server.HostBase
{
    using System;
    using SolbeVex.Common.Logging;

    public partial class ServerAddInProxy
    {
        /// <summary>
        /// Starts the loaded add-in and hooks what counts while it runs: its heartbeat, which arms the
        /// problem and error timers, and the host's StationsChanged.
        /// </summary>
        public void Start()
        {
            lock (loadLock)
            {
                logger.LogMessage("Starting AddIn " + addInSettings.Name + "...", LogMessageType.Information);

                AddInView.Heartbeat += OnAddInViewHeartbeat;
                host.StationsChanged += OnStationsChanged;

                Action startAddInAction = () => AddInView.Start();
                startAddInAction.Invoke(ACTION_TIMEOUT);

                logger.LogMessage("Start of AddIn " + addInSettings.Name + " complete.", LogMessageType.Information);
            }
        }

        /// <summary>
        /// Stops the add-in. Its heartbeat is unhooked and the timers disarmed first, so a stopped
        /// add-in is not reloaded.
        /// </summary>
        public void Stop()
        {
            lock (loadLock)
            {
                if (AddInView == null)
                {
                    return;
                }

                host.StationsChanged -= OnStationsChanged;
                AddInView.Heartbeat -= OnAddInViewHeartbeat;
                problemTimer.Change(NEVER, NEVER);
                errorTimer.Change(NEVER, NEVER);

                logger.LogMessage("Stopping AddIn " + addInSettings.Name + "...", LogMessageType.Information);

                Action stopAddInAction = () => AddInView.Stop();
                stopAddInAction.Invoke(ACTION_TIMEOUT);

                logger.LogMessage("Stop of AddIn " + addInSettings.Name + " complete.", LogMessageType.Information);
            }
        }
    }
}
