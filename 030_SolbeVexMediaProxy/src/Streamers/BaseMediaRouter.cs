/*
 * Buffers incoming stream packets in a timecoded queue and forwards them to a media relay from a
 * dedicated background thread. Producers call PacketArrived to enqueue packets. Start launches
 * RouterThread, which asks the subclass's Connect(firstId, lastId, bufferFull) for a transport,
 * retrying with a wait between attempts, and then dequeues and sends packets until IsRunning turns
 * false or an exception is thrown. Socket errors start an Internet probe, close the transport and
 * reconnect. Other errors clean up and set the flag that makes HeartBeat report -1. Changing the
 * password, transport type or content type closes the current transport, and the next connect
 * reads the new values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using SolbeVex.Common;
using SolbeVex.Common.IO;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Threading;
using SolbeVex.MediaProxy.Buffers;
using SolbeVex.MediaProxy.Config.Provisioning;
using SolbeVex.MediaProxy.Format;
using Logger = SolbeVex.Common.Logging.Logger;

namespace SolbeVex.MediaProxy.Streamers
{
    public abstract class BaseMediaRouter : IBaseMediaRouter
    {
        /// <summary>
        /// The only queue between the producers (PacketArrived) and the router thread. Its first
        /// and last IDs are passed to Connect, and a successful connection moves its front position
        /// to follow the relay's current packet.
        /// </summary>
        protected readonly IStreamQueueTimecoded muxedQueue;

        private ContentType contentType;
        protected List<MediaRelayConfig> mediaRelays;
        private MediaRelayConfig currentMediaRelay;
        /// <summary>
        /// Set when the router thread catches a non-socket exception, and cleared by Start and by
        /// each successful connect. While it is set, HeartBeat returns -1.
        /// </summary>
        private bool errorOccured;
        /// <summary>
        /// Both flags are volatile because Start and Stop write them on caller threads while the
        /// router thread polls them in its loops.
        /// </summary>
        private volatile bool isConnected;
        private volatile bool isRunning;
        private ConnectionState connectionState;
        protected IMediaRelayTransport mediaRelayTransport;
        private bool tryHigherMrOnNextConnect;
        private BinWriter outputBin;
        private string password;
        private Thread routerThread;
        private MediaRelayTransportType transportType;
        /// <summary>
        /// Updated after every packet sent. WaitBeforeReconnect compares its age with
        /// BufferDuration to choose the reconnect delay.
        /// </summary>
        private DateTime lastTimeDataSent;
        protected readonly object syncMediaRelay = new object();
        /// <summary>
        /// Start and Stop hold timeoutLock for at most this long, and any exception thrown inside
        /// the lock is caught and logged by them.
        /// </summary>
        private readonly TimeSpan maxLockTime = TimeSpan.FromSeconds(10);
        private readonly TimeoutLock timeoutLock = new TimeoutLock();

        /// <summary>
        /// Starts with an empty handler, so FireModified can invoke the event without a null check.
        /// </summary>
        public event Action OnModified = () => { };

        protected BaseMediaRouter()
        {
            muxedQueue = new StreamQueueTimecoded();
            mediaRelays = new List<MediaRelayConfig>();
            currentMediaRelay = null;
        }

        public InternetProbe InternetProbe { get; set; }
        public Logger.ILogger Logger { get; set; }
        public string Name { get; set; }

        public string Password
        {
            get { return password; }
            set
            {
                // An unchanged value is ignored so that the live connection is not dropped for no
                // reason.
                if (password == value)
                    return;

                Logger.LogMessage("Applying new password.");
                password = value;
                CloseConnection();
            }
        }

        public IMediaRelayTransport MediaRelayTransport
        {
            get { return mediaRelayTransport; }
            set
            {
                // The previous transport is closed before it is replaced, so assigning null (as
                // CloseConnection does) closes the active connection.
                if (mediaRelayTransport != null)
                {
                    CloseTransport(mediaRelayTransport);
                }
                mediaRelayTransport = value;
            }
        }

        public string EncoderVersion { get; set; }

        public string CurrentMediaRelayInfo
        {
            get { return GetMediaRelayInfo(CurrentMediaRelay); }
        }

        public MediaRelayConfig CurrentMediaRelay
        {
            get { return currentMediaRelay; }
            set
            {
                // The change is only logged when the reference differs, but the value is always
                // stored.
                if (currentMediaRelay != value)
                    Logger.LogMessage("Current media relay was changed: {0}", GetMediaRelayInfo(value));
                currentMediaRelay = value;
            }
        }

        protected void LogConnectionState(ConnectionState state)
        {
            // Only transitions are logged. Repeated calls with the same state are silent.
            if (state == connectionState)
                return;

            Logger.LogMessage("Connection state was changed. Current: {0}", state);
            connectionState = state;
        }

        protected bool TryHigherMrOnNextConnect
        {
            get { return tryHigherMrOnNextConnect; }
            set
            {
                Logger.LogMessage("TryHigherMr for next connect: {0}", value);
                tryHigherMrOnNextConnect = value;
            }
        }

        public MediaRelayTransportType TransportType
        {
            get { return transportType; }
            set
            {
                if (transportType == value)
                    return;

                Logger.LogMessage("Applying new transport protocol. Old: {0} New: {1}", TransportType, value);
                transportType = value;
                CloseConnection();
            }
        }

        public ContentType ContentType
        {
            get { return contentType; }
            set
            {
                if (contentType == value)
                    return;

                Logger.LogMessage("Applying new Content-Type. Old: {0} New: {1}", Utilities.ToString(contentType), Utilities.ToString(value));
                contentType = value;
                CloseConnection();
            }
        }

        public TimeSpan BufferDuration
        {
            // The duration is stored in the queue itself. WaitBeforeReconnect also uses it as the
            // threshold between the active and passive reconnect delays.
            get { return muxedQueue.ServerBufferDuration; }
            set
            {
                if (BufferDuration == value)
                    return;

                Logger.LogMessage("Applying new Buffer Duration. Old: {0} New: {1}", BufferDuration.TotalSeconds, value.TotalSeconds);
                muxedQueue.ServerBufferDuration = value;
            }
        }

        public DateTime ConnectionTime { get; protected set; }
        public int ActiveReconnectionTimeoutMs { get; set; }
        public int PassiveReconnectionTimeoutMs { get; set; }

        public int HeartBeat
        {
            get
            {
                // Returns -1 after an unrecovered error, 0 when the router is stopped or has no
                // transport, and otherwise the transport's current packet ID cast to int.
                if (errorOccured)
                    return -1;
                return IsRunning && MediaRelayTransport != null ? (int)MediaRelayTransport.CurrentPacketID : 0;
            }
        }

        public long BytesSent
        {
            get { return MediaRelayTransport?.BytesSent ?? 0; }
        }

        public long PacketsSent
        {
            get { return MediaRelayTransport?.PacketsSent ?? 0; }
        }

        public bool IsRunning
        {
            get { return isRunning; }
            private set
            {
                // OnModified fires only on a real change. Setting this to false is how Stop tells
                // RouterThread's loops to exit.
                if (isRunning == value)
                    return;

                isRunning = value;
                FireModified();
            }
        }

        public bool IsUp
        {
            get { return IsConnected; }
        }

        public TimeSpan StopTimeout { get; set; }
        public TimeSpan ReceiveTimeout { get; set; }
        public TimeSpan SendTimeout { get; set; }
        public TimeSpan AckTimeout { get; set; }
        public bool DumpOutput { get; set; }

        protected bool IsConnected
        {
            get { return isConnected; }
            set
            {
                // Logs and fires OnModified only when the value actually flips.
                if (isConnected == value)
                    return;

                isConnected = value;
                Logger.LogMessage("Connected modified: {0}", isConnected);
                FireModified();
            }
        }

        public void SetMediaRelayList(List<MediaRelayConfig> newMediaRelays)
        {
            // Sorting happens outside the lock. A null list becomes an empty list here.
            newMediaRelays = SortMediaRelays(newMediaRelays);

            lock (syncMediaRelay)
            {
                // If the sorted list matches the current one element by element, nothing is logged
                // or replaced. Otherwise the reference is swapped as a whole, so copies already
                // taken by GetMediaRelaysCopy are unaffected. The current connection is left open
                // in both cases.
                if (newMediaRelays.SequenceEqual(mediaRelays))
                    return;

                Logger.LogMessage("Applying new MR List. Old:", LogMessageType.Info);
                foreach (var mediaRelayConfig in mediaRelays)
                    Logger.LogMessage("ID: {0} Address: {1}:{2}", mediaRelayConfig.Id, mediaRelayConfig.host, mediaRelayConfig.port);
                Logger.LogMessage("New:", LogMessageType.Info);
                foreach (var mediaRelayConfig in newMediaRelays)
                    Logger.LogMessage("ID: {0} Address: {1}:{2}", mediaRelayConfig.Id, mediaRelayConfig.host, mediaRelayConfig.port);

                mediaRelays = newMediaRelays;
            }
        }

        public void Start()
        {
            // The outer check avoids taking the lock on a redundant call. The inner check inside
            // the lock stops two concurrent Starts from both launching a thread.
            if (IsRunning)
                return;

            try
            {
                using (timeoutLock.Lock(maxLockTime))
                {
                    if (IsRunning)
                        return;
                    // IsRunning must be true before the thread starts, or RouterThread's outer
                    // loop would exit immediately.
                    IsRunning = true;

                    if (DumpOutput)
                        outputBin = new BinWriter(AssemblyHelper.GetCurrentDirectory(), string.Format("OUT-{0}.bin", Name), true);
                    errorOccured = false;

                    routerThread = new Thread(RouterThread);
                    // The thread is a background thread, so it does not keep the process alive on
                    // its own.
                    routerThread.IsBackground = true;
                    routerThread.Name = Name + " MediaRouter";
                    var sType = string.Format("Media Relay ({0})", Utilities.ToString(TransportType));
                    Logger.LogMessage("Starting MediaRouter Thread ({0}) [{1}]", LogMessageType.Success, sType, routerThread.ManagedThreadId);
                    routerThread.Start();
                }
            }
            catch (Exception ex)
            {
                Logger.LogMessage("Cannot start media router", LogMessageType.Error, ex);
            }
        }

        public void Stop()
        {
            if (!IsRunning)
                return;

            try
            {
                using (timeoutLock.Lock(maxLockTime))
                {
                    if (!IsRunning)
                        return;

                    Logger.LogMessage("Stopping Thread [{0}] ...", LogMessageType.Success, routerThread.ManagedThreadId);
                    if (outputBin != null)
                        outputBin.Dispose();

                    // Clearing IsRunning is the stop signal. If the thread has not ended within
                    // StopTimeout, it is aborted, which RouterThread handles in its
                    // ThreadAbortException branch, and then joined again for up to StopTimeout.
                    IsRunning = false;
                    if (!routerThread.Join(StopTimeout))
                    {
                        routerThread.Abort();
                        routerThread.Join(StopTimeout);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogMessage("CAnnot stop media router", LogMessageType.Error, ex);
            }

        }

        public void Flush()
        {
            Logger.LogMessage("Flushing packets.", LogMessageType.Info);
            // Only discards queued packets. The relay connection and the router thread are left as
            // they are.
            muxedQueue.Clear();
        }

        /// <summary>
        /// Move mediaRelays's elements with Order to the front of list, and sort them by Order ascendingly.
        /// </summary>
        private List<MediaRelayConfig> SortMediaRelays(List<MediaRelayConfig> mrConfigs)
        {
            var result = new List<MediaRelayConfig>();

            // A null input yields an empty list rather than null, so callers can always iterate
            // the result.
            if (mrConfigs == null)
                return result;

            // Move and sort MRs
            var mrsWithOrder = mrConfigs.Where(mr => mr.OrderSpecified).ToList();
            // For example, A (no order), B (order 2) and C (order 1) come out as C, B, A.
            // List.Sort is not stable, so relays with equal Order may swap places. Relays without
            // an order keep their input order.
            mrsWithOrder.Sort((a, b) => a.Order.CompareTo(b.Order));
            result.AddRange(mrsWithOrder);

            // Add the rest of MRs
            result.AddRange(mrConfigs.Where(mr => !mr.OrderSpecified));

            return result;
        }

        protected string GetMediaRelayInfo(MediaRelayConfig mediaRelay)
        {
            // Formats the relay as host:port, or "Not connected" for null. It is used both for
            // logging and for CurrentMediaRelayInfo.
            return mediaRelay != null ? mediaRelay.host + ":" + mediaRelay.port : "Not connected";
        }

        private void RouterThread()
        {
            IsConnected = false;

            // Hook for subclasses, run on the router thread before the first connect attempt.
            OnRouterThreadStarted();

            while (IsRunning)
            {
                try
                {
                    // Connect is retried until it succeeds, with a pause between attempts. If Stop
                    // clears IsRunning meanwhile, the method returns from here without calling
                    // OnRouterThreadStopped.
                    while (!Connect())
                    {
                        if (!IsRunning)
                            return;

                        WaitBeforeReconnect();
                    }

                    IsConnected = true;
                    errorOccured = false;

                    // The transport is read into a local once per connection, so sends keep using
                    // that instance even if another thread replaces or nulls the field.
                    var transport = mediaRelayTransport;
                    while (IsRunning)
                    {
                        var item = muxedQueue.Dequeue();
                        // A null item or an item with a null value is logged and skipped, and the
                        // loop goes on.
                        if (item == null || item.Value == null)
                        {
                            Logger.LogMessage("Queue packet{0} is empty", LogMessageType.Error, item == null ? string.Empty : " value");
                            continue;
                        }

                        WriteOutputBin(item.Value.Data);

                        // Each packet is sent with its queue time key. Only after a send returns
                        // normally is lastTimeDataSent refreshed.
                        transport.SendPacket(item.Value, item.TimeKey);

                        lastTimeDataSent = DateTime.Now;
                    }

                    // Reached only when IsRunning went false during sending. The queue position is
                    // reset and the transport closed before the outer loop ends.
                    CleanupRouterThread();
                }
                catch (ThreadAbortException)
                {
                    // Raised by Stop's Abort. The router cleans up and stops the hook before the
                    // thread ends.
                    CleanupRouterThread();
                    Logger.LogMessage("RouterThread was aborted");
                    OnRouterThreadStopped();
                    return;
                }
                catch (Exception ex)
                {
                    // A SocketException thrown directly or wrapped one level deep counts as a
                    // connection error. The transport is dropped but the queue front position is
                    // kept, and the loop goes straight back to reconnecting.
                    if (ex is SocketException || ex.InnerException is SocketException)
                    {
                        CheckNetwork();
                        Logger.LogMessage("Connection error: {0}", LogMessageType.Info, Utilities.GetExceptionMessage(ex));
                        CloseConnection();
                        IsConnected = false;
                        continue;
                    }

                    // Any other exception resets the queue position, marks errorOccured and falls
                    // through to the outer loop. That loop retries the connection if the router is
                    // still running.
                    CleanupRouterThread();
                    errorOccured = true;
                    Logger.LogMessage("Error in RouterThread", LogMessageType.Error, ex);
                }
            }

            OnRouterThreadStopped();
        }

        private void CleanupRouterThread()
        {
            // Clears the queue's front position, so the next successful connect sets it afresh
            // from the relay's packet ID.
            muxedQueue.ClearFrontPos();
            CloseConnection();
            IsConnected = false;
        }

        private void CheckNetwork()
        {
            // Passes the hosts of all configured relays to the probe, which decides for itself
            // whether enough time has passed to run again.
            var mrs = GetMediaRelaysCopy();
            if (mrs != null)
                InternetProbe.CheckInternetConnection(mrs.Select(mr => mr.host).ToList());
        }

        private void WriteOutputBin(byte[] data)
        {
            // Dumping is off unless Start created outputBin. Write failures are only logged, so
            // they never interrupt sending.
            if (outputBin == null)
                return;

            try
            {
                outputBin.Write(data);
            }
            catch (Exception ex)
            {
                Logger.LogMessage("Cannot write to output bin", LogMessageType.Warning, ex);
            }
        }

        private void WaitBeforeReconnect()
        {
            // For example, with BufferDuration at 30 s, a last send 40 s ago selects the passive
            // delay and one 10 s ago selects the active delay. Before anything has been sent,
            // lastTimeDataSent is DateTime.MinValue, so the passive delay applies.
            if (DateTime.Now - lastTimeDataSent > BufferDuration)
            {
                Thread.Sleep(PassiveReconnectionTimeoutMs);
            }
            else
            {
                Thread.Sleep(ActiveReconnectionTimeoutMs);
            }
        }

        private bool Connect()
        {
            uint firstId, lastId;
            // Takes a snapshot of the queue's ID range and fullness for the subclass, which uses
            // them to choose relays and to tell the relay which packets are buffered.
            muxedQueue.GetFirstAndLastID(out firstId, out lastId);
            return Connect(firstId, lastId, muxedQueue.IsBufferFull);
        }

        /// <summary>
        /// On success an implementation must leave the connected transport in MediaRelayTransport
        /// and return true, because RouterThread sends on that field right after Connect returns.
        /// </summary>
        protected abstract bool Connect(uint firstId, uint lastId, bool bufferFull);

        protected virtual void OnRouterThreadStarted()
        {
        }

        protected virtual void OnRouterThreadStopped()
        {
            Logger.LogMessage("Exiting thread [{0}]", LogMessageType.Success, Thread.CurrentThread.ManagedThreadId);
        }

        protected void OnConnectionSuccess()
        {
            Logger.LogMessage(
                "Media Relay connection accepted. BufferStartID: {0} MaxPacketSize: {1}",
                MediaRelayTransport.CurrentPacketID,
                MediaRelayTransport.MaxPacketLength);
            // The queue is aligned to the relay: if the relay reports packet 1000, the front
            // position becomes 1001, so sending resumes just after what the relay already holds.
            // Packets are also capped at the relay's maximum length.
            muxedQueue.MaxPacketLength = MediaRelayTransport.MaxPacketLength;
            muxedQueue.SetFrontPos(MediaRelayTransport.CurrentPacketID + 1);

            ConnectionTime = DateTime.UtcNow;
        }

        protected List<MediaRelayConfig> GetMediaRelaysCopy()
        {
            var mediaRelaysCopy = new List<MediaRelayConfig>();
            // The copy is made under the same lock SetMediaRelayList uses, so callers can iterate
            // the copy without holding the lock.
            lock (syncMediaRelay)
            {
                mediaRelays.ForEach(mediaRelaysCopy.Add);
            }
            return mediaRelaysCopy;
        }

        protected ConnectionResult ConnectToMediaRelaySafe(uint firstId, uint lastId, MediaRelayConfig mediaRelay)
        {
            try
            {
                return ConnectToMediaRelay(firstId, lastId, mediaRelay);
            }
            catch (Exception ex)
            {
                return new ConnectionResult
                {
                    ConnectedStatus = ConnectedStatus.Failed,
                    ErrorMsg = ex.ToString()
                };
            }
        }

        private ConnectionResult ConnectToMediaRelay(uint firstId, uint lastId, MediaRelayConfig mediaRelay)
        {
            var encryptionParams = EncryptionParams.None;
            var createV1Transport = false;
            // Both TLS variants enable encryption. MediaRelay and MediaRelayV1Tls select the V1
            // transport, and every other type selects V2.
            if (transportType == MediaRelayTransportType.MediaRelayV1Tls
                || transportType == MediaRelayTransportType.MediaRelayV2Tls)
            {
                encryptionParams = EncryptionParams.Enabled;
            }

            if (transportType == MediaRelayTransportType.MediaRelay
                || transportType == MediaRelayTransportType.MediaRelayV1Tls)
            {
                createV1Transport = true;
            }

            var transport = createV1Transport ? CreateMrV1Transport(mediaRelay.host, mediaRelay.port, encryptionParams) : CreateMrV2Transport(mediaRelay.host, mediaRelay.port, encryptionParams);
            // The transport takes the ack timeout in whole milliseconds.
            transport.AckTimeout = (int)AckTimeout.TotalMilliseconds;

            try
            {
                // The banner combines a fixed proxy version string with EncoderVersion.
                var encodeBanner = string.Format("MP[{0}] ME[{1}]", "4.4.12.1", EncoderVersion);
                var r = transport.Connect(Name, Password, Utilities.ToString(ContentType), firstId, lastId, encodeBanner);
                if (r.ConnectedStatus != ConnectedStatus.Success)
                {
                    // A failed or refused connection closes its transport here, so only a
                    // successful result carries a transport, and ownership passes to the caller.
                    CloseTransport(transport);
                }
                else
                {
                    r.Transport = transport;
                }

                return r;
            }
            catch (Exception ex)
            {
                CloseTransport(transport);
                // An exception during Connect also closes the transport. Only the exception
                // message is kept, not the full text.
                var r = new ConnectionResult { ConnectedStatus = ConnectedStatus.Failed, ErrorMsg = string.Format("An error occured while connecting to the media relay - {0}", ex.Message)};
                return r;
            }
        }

        private IMediaRelayTransport CreateMrV1Transport(string host, ushort port, EncryptionParams encryptionParams)
        {
            var mrTransport = new MediaRelayV1Transport(host, port, encryptionParams);
            // Each new transport gets its own logger derived from the router's logger.
            mrTransport.Logger = Logger.GetLogger(mrTransport);
            return mrTransport;
        }

        private IMediaRelayTransport CreateMrV2Transport(string host, int port, EncryptionParams encryptionParams)
        {
            var mrTransport = new MediaRelayV2Transport(host, port, encryptionParams);
            mrTransport.Logger = Logger.GetLogger(mrTransport);
            return mrTransport;
        }

        protected void CloseTransport(IMediaRelayTransport transport)
        {
            transport?.Close();
        }

        protected void CloseConnection()
        {
            // Setting the property to null closes the old transport through the
            // MediaRelayTransport setter.
            MediaRelayTransport = null;
            LogConnectionState(ConnectionState.NotConnected);
        }

        private void FireModified()
        {
            OnModified();
        }

        public void PacketArrived(StreamPacket packet)
        {
            try
            {
                // May be called from any producer thread while the router thread dequeues.
                muxedQueue.Enqueue(packet);
            }
            catch (Exception ex)
            {
                Logger.LogMessage("Cannot enqueue packet.", LogMessageType.Error, ex);
                // If enqueueing fails, excess packets are dropped and the connection is closed.
                // The router thread then reconnects with the queue's new ID range.
                muxedQueue.DropExcessPackets();
                CloseConnection();
            }
        }
    }
}
