/*
 * Serves a live media stream over HTTP. A background listener thread accepts requests on the
 * preview URL and gives each accepted client its own streaming thread and packet queue.
 * PacketArrived copies each incoming packet into the queue of every registered client, and each
 * streaming thread drains its queue in order and writes the packet bytes to its HTTP response. The
 * latest header packet is kept and queued first for each new client, so late joiners receive it
 * before live data. Start and Stop move the shared ProcessingState through Starting, Started,
 * Stopping and Stopped, and the streaming threads end once that state leaves Starting or Started.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using SolbeVex.Common;
using SolbeVex.Common.Logging;
using SolbeVex.MediaProxy.Buffers;
using SolbeVex.MediaProxy.Format;
using SolbeVex.MediaProxy.Processors;
using System.Threading;
using Logger = SolbeVex.Common.Logging.Logger;

namespace SolbeVex.MediaProxy.Streamers
{
    public class HttpPreviewServer
    {
        /// <summary>
        /// Per-connection state: the listener context, its response stream, the thread that writes
        /// to it, and a FIFO queue of packets guarded by SyncPackets. PacketArrived and
        /// StartNewClient add to the queue, and only GetNextStreamPacket removes from it.
        /// </summary>
        private class ClientInfo
        {
            public HttpListenerContext Context;
            public Stream Stream;
            public Thread StreamingThread;

            public readonly List<StreamPacket> StreamPackets = new List<StreamPacket>();
            public readonly object SyncPackets = new object();
        }
        
        /// <summary>
        /// Guards clientInfos, and in PacketArrived and StartNewClient also guards the state check,
        /// so a client is registered only while the server is running.
        /// </summary>
        private readonly object SyncClients = new object();
        private readonly List<ClientInfo> clientInfos = new List<ClientInfo>();
        
        private ContentType contentType;
        private HttpListener httpListener;
        private Thread listenerThread;
        private string mountPointName;
        private ProcessingState processingState = ProcessingState.Stopped;
        /// <summary>
        /// Most recent packet flagged IsHeader; each new header replaces it. StartNewClient queues
        /// it first for each new client, and ValidateHeader requires it for FLV and MMS.
        /// </summary>
        private StreamPacket streamHeaderPacket;

        public Logger.ILogger Logger { get; set; }

        /// <summary>
        /// Gets the state of the processing.
        /// </summary>
        public ProcessingState ProcessingState
        {
            get
            {
                return this.processingState;
            }
            private set
            {
                this.processingState = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is running.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                // Starting counts as running, so packets that arrive during Start are already
                // queued. Once Stop sets Stopping, GetNextStreamPacket returns null and the
                // streaming threads end.
                return this.ProcessingState == ProcessingState.Started || this.ProcessingState == ProcessingState.Starting;
            }
        }

        public string MountPointName
        {
            get
            {
                return this.mountPointName;
            }
            set
            {
                this.mountPointName = value;
            }
        }

        public ContentType ContentType
        {
            get
            {
                return this.contentType;
            }
            set
            {
                this.contentType = value;
            }
        }

        /// <summary>
        /// Gets or sets the port.
        /// </summary>
        /// <value>
        /// The port.
        /// </value>
        public int Port { get; set; }

        /// <summary>
        /// Gets the preview URL.
        /// </summary>
        /// <value>
        /// The preview URL.
        /// </value>
        public string PreviewUrl
        {
            get
            {
                return "http://*:" + this.Port + "/preview/" + this.mountPointName + "/";
            }
        }

        /// <summary>
        /// Gets or sets the stop timeout.
        /// </summary>
        /// <value>
        /// The stop timeout.
        /// </value>
        public TimeSpan StopTimeout { get; set; }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public void Start()
        {
            // Repeated Start calls while starting or started do nothing; a restart during Stopping
            // throws instead of racing the shutdown.
            switch (this.ProcessingState)
            {
                case ProcessingState.Starting:
                case ProcessingState.Started:
                    return;

                case ProcessingState.Stopping:
                    throw new InvalidOperationException("Cannot restart " + typeof(HttpPreviewServer).Name + " until it has completely stopped.");

                case ProcessingState.Stopped:
                    ProcessingState = ProcessingState.Starting;
                    
                    this.listenerThread = new Thread(this.listenerThread_Run)
                                              {
                                                  IsBackground = true,
                                                  Name = "HttpMediaStreamer ListenerThread (" + this.MountPointName + ")"
                                              };

                    // The listener thread sets this event in a finally block after trying to start
                    // HttpListener. WaitOne therefore returns on both success and failure, and the
                    // IsListening check below sees the outcome.
                    var signalEvent = new AutoResetEvent(false);
                    this.listenerThread.Start(signalEvent);
                    signalEvent.WaitOne();

                    if (!this.httpListener.IsListening)
                    {
                        this.Logger.LogMessage("HttpPreviewServer: {0} Failed to start.", LogMessageType.EXCEPTION, this.MountPointName);
                        // Stop is called while the state is still Starting, so it runs the full
                        // shutdown and leaves the state Stopped, which allows a later Start.
                        this.Stop();
                        return;
                    }

                    ProcessingState = ProcessingState.Started;
                    return;

                default:
                    throw new Exception("Unrecognized " + ProcessingState.GetType().Name + " value provided: " + ProcessingState);
            }
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        public void Stop()
        {
            switch (this.ProcessingState)
            {
                case ProcessingState.Stopping:
                case ProcessingState.Stopped:
                    return;
            }

            // Setting Stopping first makes IsRunning false. That ends the streaming threads' wait
            // loops within about 200 ms and makes StartNewClient refuse new clients.
            ProcessingState = ProcessingState.Stopping;

            // Close the listening thread, if it has started
            if (this.httpListener != null)
            {
                // Closing the listener makes the blocked GetContext call throw, which ends the
                // listener loop so the join below can return.
                this.httpListener.Close();
                this.httpListener = null;
            }

            // Join to the listening thread, if it has started
            if (this.listenerThread != null)
            {
                // Waits up to StopTimeout, then aborts and waits once more, so the wait on the
                // listener thread is bounded by about twice StopTimeout.
                this.listenerThread.Join(this.StopTimeout);

                if (this.listenerThread.IsAlive)
                {
                    this.listenerThread.Abort();
                    this.listenerThread.Join(this.StopTimeout);
                }

                this.listenerThread = null;
            }

            ClientInfo[] clientInfosCache;

            lock (this.SyncClients)
            {
                // A copy is taken because StopClient and each finishing streaming thread remove
                // entries from clientInfos under SyncClients.
                clientInfosCache = this.clientInfos.ToArray();
            }

            var actions = new List<KeyValuePair<Action<ClientInfo>, IAsyncResult>>();

            // Join to the streaming threads
            foreach (var clientInfo in clientInfosCache)
            {
                Action<ClientInfo> action = this.StopClient;
                // Each StopClient runs asynchronously, so clients are joined at the same time and
                // the total wait stays near twice StopTimeout however many clients there are.
                // EndInvoke below waits for each call and rethrows its exception.
                IAsyncResult asyncResult = action.BeginInvoke(clientInfo, null, null);
                actions.Add(new KeyValuePair<Action<ClientInfo>, IAsyncResult>(action, asyncResult));
            }

            foreach (var kvp in actions)
            {
                kvp.Key.EndInvoke(kvp.Value);
            }
            
            // Stopped is set only after every StopClient has returned.
            ProcessingState = ProcessingState.Stopped;
        }
        
        /// <summary>
        /// Packets the arrived.
        /// </summary>
        /// <param name="streamPacket">The sample.</param>
        public void PacketArrived(StreamPacket streamPacket)
        {
            // The header is stored before the state check, so a header that arrives while stopped
            // is still kept for clients of a later start.
            if (streamPacket.IsHeader)
            {
                this.streamHeaderPacket = streamPacket;
            }

            ClientInfo[] clientInfosCache;
            
            lock (this.SyncClients)
            {
                // The state test is made under SyncClients, the same lock StartNewClient holds
                // when it checks IsRunning and registers a client.
                if (this.ProcessingState != ProcessingState.Starting && ProcessingState != ProcessingState.Started)
                {
                    return;
                }

                clientInfosCache = this.clientInfos.ToArray();
            }

            foreach (var clientInfo in clientInfosCache)
            {
                // Every client gets the same packet instance. Each queue has its own lock, so
                // appending never waits on another client's queue. No pulse is sent, so a waiting
                // reader picks the packet up on its next 200 ms wake-up.
                lock (clientInfo.SyncPackets)
                {
                    clientInfo.StreamPackets.Add(streamPacket);
                }
            }
        }

        private void StartNewClient(HttpListenerContext context)
        {
            // Status and headers are set before the content type is chosen; for FLV and MMS,
            // ValidateHeader may overwrite them with 500 and close the response.
            context.Response.StatusCode = (int)HttpStatusCode.OK;
            context.Response.StatusDescription = HttpStatusCode.OK.ToString();

            context.Response.Headers.Add(HttpResponseHeader.Pragma, "no-cache");
            context.Response.Headers.Add(HttpResponseHeader.CacheControl, "private, no-cache, no-store, no-transform");
            context.Response.KeepAlive = true;

            // Maps the configured content type to the MIME type sent to the client. Unknown sends
            // an empty content type, and FLV and MMS are served only once a header packet exists.
            switch (this.contentType)
            {
                case ContentType.Unknown:
                    context.Response.ContentType = "";
                    break;
                case ContentType.AudioMpeg:
                    context.Response.ContentType = "audio/mpeg";
                    break;
                case ContentType.AudioAAC:
                    context.Response.ContentType = "audio/aac";
                    break;
                case ContentType.AudioAACP:
                    context.Response.ContentType = "audio/aacp";
                    break;
                case ContentType.AudioMP3s:
                    context.Response.ContentType = "audio/mp3s";
                    break;
                case ContentType.ApplicationFLV:
                    if (!this.ValidateHeader(context))
                    {
                        return;
                    }
                    
                    context.Response.ContentType = "application/flv";
                    break;
                case ContentType.ApplicationMMS:
                    if (!this.ValidateHeader(context))
                    {
                        return;
                    }
                    
                    context.Response.ContentType = "application/x-mms-framed";
                    break;
                case ContentType.ApplicationFCS:
                    // This throws inside the listener loop, which rejects this request and keeps
                    // accepting later clients.
                    throw new Exception("Unsupported content type: application/x-fcs");
                default:
                    throw new Exception("Unrecognized " + this.contentType.GetType().Name + " value provided: " + this.contentType);
            }

            var clientInfo = new ClientInfo { Context = context, Stream = context.Response.OutputStream };

            // Queued before the client is registered, so the header is the first thing this client
            // receives.
            if (this.streamHeaderPacket != null)
            {
                clientInfo.StreamPackets.Add(this.streamHeaderPacket);
            }

            lock (this.SyncClients)
            {
                // Checked under SyncClients so that no client is added after Stop has set
                // Stopping; such a request is closed without a streaming thread.
                if (!this.IsRunning)
                {
                    context.Response.Close();
                    context.Response.OutputStream.Close();
                    return;
                }
                
                // The thread name includes the remote endpoint, so each client's thread can be
                // told apart.
                clientInfo.StreamingThread = new Thread(StreamingThread_Run)
                {
                    IsBackground = true,
                    Name = "HttpPreviewServer StreamingThread (" + this.MountPointName + ") [" + context.Request.RemoteEndPoint + "]"
                };
                
                clientInfo.StreamingThread.Start(clientInfo);
                this.clientInfos.Add(clientInfo);
            }
        }

        /// <summary>
        /// Waits for the client's thread to end on its own, which happens within about 200 ms once
        /// IsRunning is false, then aborts it if it is still alive. The removal repeats the one in
        /// the thread's finally block, and List.Remove on an absent entry only returns false.
        /// </summary>
        private void StopClient(ClientInfo clientInfo)
        {
            clientInfo.StreamingThread.Join(StopTimeout);

            if (clientInfo.StreamingThread.IsAlive)
            {
                clientInfo.StreamingThread.Abort();
                clientInfo.StreamingThread.Join(StopTimeout);
            }

            lock (this.SyncClients)
            {
                this.clientInfos.Remove(clientInfo);
            }
        }

        /// <summary>
        /// When no header packet has arrived yet, answers 500, closes the response and returns
        /// false; StartNewClient then returns without registering the client.
        /// </summary>
        private bool ValidateHeader(HttpListenerContext context)
        {
            if (this.streamHeaderPacket == null)
            {
                this.Logger.LogMessage("HttpPreviewServer: {0} There is no header stream packet to send to the client.", LogMessageType.EXCEPTION, this.MountPointName);
                context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
                context.Response.StatusDescription = HttpStatusCode.InternalServerError.ToString();
                context.Response.Close();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Blocks until the client's queue holds a packet or the server stops, rechecking every 200
        /// ms. Returns the oldest packet, or null once IsRunning is false even if packets remain
        /// queued, which tells StreamingThread_Run to end.
        /// </summary>
        private StreamPacket GetNextStreamPacket(ClientInfo clientInfo)
        {
            lock(clientInfo.SyncPackets) 
            {
                while (clientInfo.StreamPackets.Count <= 0 && this.IsRunning)
                {
                    Monitor.Wait(clientInfo.SyncPackets, 200);
                }

                if (clientInfo.StreamPackets.Count > 0 && this.IsRunning)
                {
                    var streamPacket = clientInfo.StreamPackets[0];
                    clientInfo.StreamPackets.RemoveAt(0);
                    return streamPacket;
                }

                return null;
            }
        }

        private void listenerThread_Run(object state)
        {
            var signalEvent = (AutoResetEvent)state;

            try
            {
                this.Logger.LogMessage("HttpPreviewServer: {0} listening to {1}", LogMessageType.INFO, this.MountPointName, this.PreviewUrl);
                this.httpListener = new HttpListener();
                this.httpListener.Prefixes.Add(this.PreviewUrl);
                this.httpListener.Start();
            }
            catch (Exception exception)
            {
                this.Logger.LogMessage("HttpPreviewServer: {0} Failed to start: {1}", LogMessageType.EXCEPTION, this.MountPointName, Utilities.GetExceptionMessage(exception));
            }
            finally
            {
                // Set in finally so that Start's WaitOne is released even when creating or
                // starting HttpListener throws.
                signalEvent.Set();
            }

            try
            {
                while (true)
                {
                    try
                    {
                        // Blocks until a request arrives; after Stop closes the listener, this
                        // throws one of the two exceptions caught below.
                        var context = this.httpListener.GetContext();
                        try
                        {
                            this.StartNewClient(context);
                        }
                        catch (Exception exception)
                        {
                            // A failure for one request, including the unsupported FCS type,
                            // answers that request with 500 and the loop goes on. The inner catch
                            // ignores a response that can no longer be written.
                            this.Logger.LogMessage("HttpPreviewServer: {0} Failed to start client: {1}", LogMessageType.EXCEPTION, this.MountPointName, Utilities.GetExceptionMessage(exception));
                            try
                            {
                                context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
                                context.Response.StatusDescription = HttpStatusCode.InternalServerError.ToString();
                                context.Response.Close();
                            }
                            catch { }
                        }
                    }
                    catch (ObjectDisposedException) // The listener has been shutdown
                    {
                        break;
                    }
                    catch (HttpListenerException) // The listener has been shutdown
                    {
                        break;
                    }
                }
            }
            catch (Exception exception)
            {
                this.Logger.LogMessage("HttpPreviewServer: {0} An exception has occurred in the HttpPreviewServer listener thread: {1}", LogMessageType.EXCEPTION, exception, this.MountPointName, Utilities.GetExceptionMessage(exception));
            }
        }

        private void StreamingThread_Run(object state)
        {
            var clientInfo = (ClientInfo)state;

            try
            {
                this.Logger.LogMessage("HttpPreviewServer: {0} Client Connected {1}", LogMessageType.INFO, this.MountPointName, clientInfo.Context.Request.RemoteEndPoint);
                while (true)
                {
                    // Returns null once the server stops.
                    var streamPacket = this.GetNextStreamPacket(clientInfo);

                    if (streamPacket == null || !this.IsRunning)
                    {
                        break;
                    }

                    var data = streamPacket.Data;
                    // Writes each packet's full data in queue order; a failed write ends the loop
                    // through the catches below.
                    clientInfo.Stream.Write(data, 0, data.Length);
                }
            }
            catch (HttpListenerException) // The client has disconnected
            {

            }
            catch (Exception exception)
            {
                this.Logger.LogMessage("HttpPreviewServer: {0} An exception has occurred in the HttpPreviewServer streaming thread: {1}", LogMessageType.EXCEPTION, exception, this.MountPointName, Utilities.GetExceptionMessage(exception));
            }
            finally
            {
                // Closing is wrapped because the response may be unusable after a disconnect. The
                // removal still runs, so a client that leaves is dropped from PacketArrived's
                // list.
                try
                {
                    this.Logger.LogMessage("HttpPreviewServer: {0} Client Disconnected {1}", LogMessageType.INFO, this.MountPointName, clientInfo.Context.Request.RemoteEndPoint);
                    clientInfo.Context.Response.Close();
                    clientInfo.Stream.Close();
                }
                catch { }

                lock (this.SyncClients)
                {
                    this.clientInfos.Remove(clientInfo);
                }
            }
        }
    }
}
