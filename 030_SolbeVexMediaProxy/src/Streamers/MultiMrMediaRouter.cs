using System.Collections.Generic;
using SolbeVex.Common.Logging;
using SolbeVex.MediaProxy.Config.Provisioning;
using SolbeVex.MediaProxy.Format;

namespace SolbeVex.MediaProxy.Streamers
{
    /// <summary>
    /// Tries relays from the sorted list until one accepts, keeping to the current relay while the
    /// buffer still has room.
    /// </summary>
    public class MultiMrMediaRouter : BaseMediaRouter
    {
        protected override bool Connect(uint firstId, uint lastId, bool bufferFull)
        {
            foreach (var mediaRelay in GetMediaRelaysToTry(bufferFull))
            {
                Logger.LogMessage("Trying to connect to Media Relay {0}:{1} ({2}/{3}) [{4}]", mediaRelay.host, mediaRelay.port, firstId, lastId, mediaRelay.Id);
                var result = ConnectToMediaRelaySafe(firstId, lastId, mediaRelay);

                // Always replace transport, even if we get an error
                MediaRelayTransport = result.Transport;
                if (result.ConnectedStatus == ConnectedStatus.Success)
                {
                    CurrentMediaRelay = mediaRelay;
                    OnConnectionSuccess();
                    return true;
                }

                Logger.LogMessage("Connection refused - {0}", LogMessageType.Warning, result.ErrorMsg);
            }

            // Failed to connect to MR list: Clear CurrentMediaRelay
            CurrentMediaRelay = null;
            return false;
        }

        private List<MediaRelayConfig> GetMediaRelaysToTry(bool bufferFull)
        {
            var mediaRelaysCopy = GetMediaRelaysCopy();

            // We either have a running media relay
            if (CurrentMediaRelay != null && !bufferFull)
                return new List<MediaRelayConfig> { CurrentMediaRelay };

            // Or the buffer is full, which means we can try higher priority media relays
            return mediaRelaysCopy;
        }
    }
}
