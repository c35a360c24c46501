/*
 * Extends BaseMediaRouter with relay selection and a check for a return to a preferred relay.
 * Connect either retries only the current relay or walks the whole relay list in order, and
 * records which relay it ended on. A one-shot timer probes the relays listed ahead of the current
 * one while connected. It first fires 5000 ms after the router thread starts and is re-armed 1000
 * ms after each run. If a relay answers, the check sets TryHigherMrOnNextConnect and closes the
 * connection, so the next Connect walks the full list from the top.
 */
namespace SolbeVex.MediaProxy.Streamers
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    using SolbeVex.Common.Logging;
    using SolbeVex.MediaProxy.Buffers;
    using SolbeVex.MediaProxy.Config.Provisioning;
    using SolbeVex.MediaProxy.Format;

    /// <summary>
    /// Class MediaRouter.
    /// </summary>
    public class MediaRouter : BaseMediaRouter
    {
        Timer checkHigherMediaRelayTimer;
        const int SWITCH_MR_PERIOD_MS = 1000;

        protected override void OnRouterThreadStarted() {
            // Timer
            checkHigherMediaRelayTimer = new Timer(CheckHigherPriorityRelays);
            // The first check is delayed 5000 ms; later ones use SWITCH_MR_PERIOD_MS.
            BumpTimer(5000);
        }

        protected override void OnRouterThreadStopped()
        {
            var timer = checkHigherMediaRelayTimer;

            if (timer != null)
            {
                timer.Dispose();
            }

            base.OnRouterThreadStopped();
        }

        private void CheckHigherPriorityRelays(object state)
        {
            try
            {
                // If we are not connected we don't do anything. Next connection retry will try hihger priority
                if (!IsConnected)
                {
                    return;
                }

                // Any stops at the first relay that answers, so relays after it are not probed.
                var higherRelayOn = GetHigherPriorityRelays().Any(IsRelayAvailable);

                if (!higherRelayOn) return;

                // We have found a higher Mr connected. We close our connection and try to connect on next retry
                TryHigherMrOnNextConnect = true;
                CloseConnection();
            }
            finally
            {
                // Re-armed in finally so the check keeps recurring even when a probe throws.
                BumpTimer(SWITCH_MR_PERIOD_MS);
            }
        }

        private void BumpTimer(int ms)
        {
            try
            {
                // A period of Timeout.Infinite makes each arming fire once, so runs never overlap.
                // The catch covers a timer already disposed by OnRouterThreadStopped.
                checkHigherMediaRelayTimer.Change(ms, Timeout.Infinite);
            }
            catch { }
        }

        private List<MediaRelayConfig> GetHigherPriorityRelays()
        {
            var mediaRelays = new List<MediaRelayConfig>();

            lock (this.syncMediaRelay)
            {
                var currMr = CurrentMediaRelay;

                if (currMr == null)
                {
                    return mediaRelays;
                }

                // Relays before the current one, in list order. For example, list A, B, C with
                // current C gives A, B, and current A gives an empty list.
                mediaRelays.AddRange(base.mediaRelays.TakeWhile(mediaRelay => mediaRelay != currMr));
            }

            return mediaRelays;
        }

        protected override bool Connect(uint firstId, uint lastId, bool bufferFull)
        {
            var firstCanReachAll = true;
            bool firstIsPrimary;

            var mediaRelays = GetMediaRelaysToTry(bufferFull, out firstIsPrimary);

            foreach (var mediaRelay in mediaRelays)
            {
                Logger.LogMessage("Trying to connect to Media Relay {0}:{1} ({2}/{3}) [{4}]", mediaRelay.host, mediaRelay.port, firstId, lastId, mediaRelay.Id);

                var connectionResult = ConnectToMediaRelaySafe(firstId, lastId, mediaRelay);
                MediaRelayTransport = connectionResult.Transport;

                if (connectionResult.ConnectedStatus == ConnectedStatus.OK)
                {
                    // Connected is logged only when the first relay tried succeeds and is the
                    // list's first relay; an earlier refusal or a non-primary relay logs
                    // Switching. Example: with list A, B, if A is refused and B accepts, Switching
                    // is logged.
                    LogConnectionState(firstCanReachAll && firstIsPrimary ? ConnectionState.Connected : ConnectionState.Switching);
                    CurrentMediaRelay = mediaRelay;
                    TryHigherMrOnNextConnect = false;
                    OnConnectionSuccess();
                    return true;
                }

                LogConnectionState(ConnectionState.NotConnected);

                if (connectionResult.ConnectedStatus == ConnectedStatus.OtherMediaProxyConnected)
                {
                    Logger.LogMessage("Connection busy - {0}", LogMessageType.WARNING, connectionResult.ErrorMsg);
                    // A busy relay ends the attempt without trying the rest. It is kept as
                    // current, and TryHigherMrOnNextConnect makes the next Connect try the full
                    // list.
                    CurrentMediaRelay = mediaRelay;
                    TryHigherMrOnNextConnect = true;
                    return false;
                }

                Logger.LogMessage("Connection refused - {0}", LogMessageType.WARNING, connectionResult.ErrorMsg);
                firstCanReachAll = false;
            }
            
            TryHigherMrOnNextConnect = false;
            // With every relay refused, clearing the current relay makes the next Connect try the
            // full list.
            CurrentMediaRelay = null;
            return false;
        }

        private List<MediaRelayConfig> GetMediaRelaysToTry(bool bufferFull, out bool firstIsPrimary)
        {
            var mediaRelays = GetMediaRelaysCopy();

            // Sticks to the current relay unless the buffer is full or a higher relay was
            // requested.
            if (CurrentMediaRelay != null && !bufferFull && !TryHigherMrOnNextConnect)
            {
                firstIsPrimary = mediaRelays.Count > 0 && mediaRelays[0] == CurrentMediaRelay;
                return new List<MediaRelayConfig> { CurrentMediaRelay };
            }

            firstIsPrimary = true;
            return mediaRelays;
        }

        private bool IsRelayAvailable(MediaRelayConfig mediaRelay)
        {
            // A probe with ids 0 and 1 whose transport is closed at once; a busy relay counts as
            // available, since it is reachable.
            var connectionResult = this.ConnectToMediaRelaySafe(0, 1, mediaRelay);
            this.CloseTransport(connectionResult.Transport);

            if (connectionResult.ConnectedStatus == ConnectedStatus.OK)
            {
                Logger.LogMessage("Timer: Found free higher MR: {0}", GetMediaRelayInfo(mediaRelay));
                return true;
            }

            if (connectionResult.ConnectedStatus == ConnectedStatus.OtherMediaProxyConnected)
            {
                Logger.LogMessage("Timer: Found busy higher MR: {0}", GetMediaRelayInfo(mediaRelay));
                return true;
            }

            return false;
        }
    }
}
