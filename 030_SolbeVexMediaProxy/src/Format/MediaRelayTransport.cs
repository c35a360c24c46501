/*
 * Base for relay transports. It opens an MrStream connection on construction, keeps send counters
 * and builds the ConnectionResult values that subclasses return from Connect. A one-shot watchdog
 * timer closes the connection when no bytes arrive from the relay within AckTimeout milliseconds
 * of the last bump. Each async read from the stream, and each BumpWatchdog call by a subclass,
 * pushes that deadline back.
 */
using System.Threading;

using SolbeVex.Common.Logging;
using SolbeVex.MediaProxy.Buffers;

namespace SolbeVex.MediaProxy.Format
{
    public abstract class MediaRelayTransport : IMediaRelayTransport
    {
        private readonly Timer watchdogTimer;
        private readonly string host;
        private readonly int port;
        protected readonly MrStream bufferedStream;
        /// <summary>
        /// Updated by subclasses with Interlocked calls.
        /// </summary>
        protected long bytesSent;
        protected long packetsSent;

        /// <summary>
        /// Connects before anything else is set up, so a failed connection throws from the
        /// constructor. The timer is created without a due time and only starts at the first
        /// BumpWatchdog.
        /// </summary>
        protected MediaRelayTransport(string host, int port, EncryptionParams encryptionParams)
        {
            this.host = host;
            this.port = port;
            bufferedStream = new MrStream(host, port, encryptionParams);
            bufferedStream.Connect();
            bufferedStream.AsyncRead += OnAsyncRead;
            watchdogTimer = new Timer(Watchdog);
            // Defaults to 65535, the largest value of the 2-byte length field written into a V1
            // packet.
            MaxPacketLength = ushort.MaxValue;
        }

        public SolbeVex.Common.Logging.Logger.ILogger Logger { get; set; }

        public uint CurrentPacketID { get; protected set; }

        public uint MaxPacketLength { get; protected set; }

        public long BytesSent
        {
            get { return bytesSent; }
        }

        public long PacketsSent
        {
            get { return packetsSent; }
        }

        public int AckTimeout { get; set; }

        public abstract ConnectionResult Connect(string mountName, string mountPassword, string contentType, uint firstID,
            uint lastID, string userAgent);

        /// <summary>
        /// Also reached from the watchdog callback on a timer thread, so it may run more than once.
        /// </summary>
        public void Close()
        {
            watchdogTimer.Dispose();
            bufferedStream.Dispose();
        }

        public abstract void SendPacket(StreamPacket streamPacket, uint packetID);

        protected ConnectionResult GetEmptyResponseStatus()
        {
            return new ConnectionResult
            {
                ConnectedStatus = ConnectedStatus.Failed,
                ErrorMsg = string.Format("No response from the server {0}:{1}", host, port)
            };
        }

        protected ConnectionResult GetConnectedStatus()
        {
            return new ConnectionResult {ConnectedStatus = ConnectedStatus.Connected};
        }

        protected ConnectionResult GetOtherMediaProxyConnectedStatus(string response)
        {
            return new ConnectionResult
            {
                ConnectedStatus = ConnectedStatus.OtherMediaProxyConnected,
                ErrorMsg = response
            };
        }

        protected ConnectionResult GetInvalidBufferStartIdStatus(string response)
        {
            return new ConnectionResult
            {
                ConnectedStatus = ConnectedStatus.Failed,
                ErrorMsg = string.Format("Invalid BufferStartID ( {0},{1} ): {2}", host, port, response)
            };
        }

        protected ConnectionResult GetUnrecognizedResponseStatus(string response)
        {
            return new ConnectionResult
            {
                ConnectedStatus = ConnectedStatus.Failed,
                ErrorMsg = string.Format("Unrecognized response from the server {0}:{1} : {2}", host, port, response)
            };
        }

        /// <summary>
        /// Re-arms the timer to fire once, AckTimeout ms from now; with AckTimeout at 0 or below
        /// the watchdog never starts. Calling Change on a disposed timer throws, and that exception
        /// is swallowed after Close.
        /// </summary>
        protected void BumpWatchdog()
        {
            if (AckTimeout > 0)
            {
                try // Ignore DisposedExceptions
                {
                    watchdogTimer.Change(AckTimeout, System.Threading.Timeout.Infinite);
                }
                catch
                { }
            }
        }

        private void OnAsyncRead(int read)
        {
            BumpWatchdog();
        }

        /// <summary>
        /// Runs on a timer thread, so Logger must be set by then.
        /// </summary>
        private void Watchdog(object state)
        {
            Logger.LogMessage("Watchdog - Ack Timeout ({0}) - Closing connection", LogMessageType.Error, AckTimeout);
            Close();
        }
    }
}
