/*
 * Accepts TCP connections on a configured port and starts one background thread per connection.
 * That thread performs the RTMP server handshake and reads only the first message. If that message
 * is a "connect" invoke naming a running mount point whose server uses the RTMP encoder type, it
 * replies with a "_result" success and hands the session to that mount's server. Otherwise the
 * session is closed. Start and Stop share the running flag and the listener under SyncRoot: Stop
 * clears the flag, stops the listener to break the blocking accept, then waits for the listener
 * thread.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SolbeVex.Common;
using SolbeVex.Common.Collections;
using SolbeVex.Common.Logging;
using SolbeVex.MediaProxy.Format;
using SolbeVex.MediaProxy.Core;
using Logger = SolbeVex.Common.Logging.Logger;

namespace SolbeVex.MediaProxy.Listeners
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "UnusedMember.Local")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
    public class RtmpServer
    {
        private readonly int port = 1935;

        /// <summary>
        /// Volatile because the listener thread's loop reads it without taking SyncRoot, while Stop
        /// writes it from another thread.
        /// </summary>
        private volatile bool isRunning;
        /// <summary>
        /// Created and started on the listener thread, but stopped and cleared by Stop, which is
        /// what unblocks a pending accept.
        /// </summary>
        private TcpListener rtmpServerListener;
        private Thread rtmpServerThread;
        private Stations stations;
        /// <summary>
        /// Serializes Start and Stop only; the listener and client threads never take this lock.
        /// </summary>
        private readonly object SyncRoot = new object();

        #region Constructors

        public RtmpServer(int port, Stations stations)
        {
            this.port = port;
            this.stations = stations;
        }

        #endregion

        #region Properties

        /// <summary>
        /// True from Start until Stop runs or the listener thread exits for any reason, since that
        /// thread's finally block clears it too.
        /// </summary>
        public bool IsRunning
        {
            get { return isRunning; }
            private set { isRunning = value; }
        }

        /// <summary>
        /// Start and Stop call this without a null check, so it must be assigned before either
        /// runs.
        /// </summary>
        public Logger.ILogger Logger { get; set; }

        /// <summary>
        /// Stop may wait up to twice this span: once before aborting and once after. Left at its
        /// default of zero, neither Join waits.
        /// </summary>
        public TimeSpan StopTimeout { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// A second call while running returns at once, so only one listener thread exists at a
        /// time.
        /// </summary>
        public void Start()
        {
            lock (SyncRoot)
            {
                if (IsRunning) return;
                IsRunning = true;
                rtmpServerThread = new Thread(RtmpServerThread);
                rtmpServerThread.IsBackground = true;
                rtmpServerThread.Name = "RTMP Server";
                Logger.LogMessage("RtmpServer: Starting Thread [{0}]", LogMessageType.Info,
                    rtmpServerThread.ManagedThreadId);
                rtmpServerThread.Start();
            }
        }

        /// <summary>
        /// The flag is cleared before the listener is stopped, so when the accept loop wakes with
        /// an error it sees the flag false and exits.
        /// </summary>
        public void Stop()
        {
            lock (SyncRoot)
            {
                if (!isRunning) return;
                IsRunning = false;

                Logger.LogMessage("RtmpServer: Stopping Thread [{0}] ...", LogMessageType.Info,
                    rtmpServerThread.ManagedThreadId);

                if (rtmpServerListener != null)
                {
                    rtmpServerListener.Stop();
                    rtmpServerListener = null;
                }
                if (!rtmpServerThread.Join(StopTimeout))
                {
                    rtmpServerThread.Abort();
                    rtmpServerThread.Join(StopTimeout);
                }
            }
        }

        #endregion

        #region Private Methods

        private void RtmpServerThread()
        {
            try
            {
                // Binds every local interface on the configured port.
                rtmpServerListener = new TcpListener(IPAddress.Any, port);
                try
                {
                    rtmpServerListener.Start();
                    while (IsRunning)
                    {
                        TcpClient client = null;
                        try
                        {
                            // Try to accept client
                            client = rtmpServerListener.AcceptTcpClient();

                            // Start a thread to handle this connection
                            new Thread(ClientHandler)
                            {
                                // Background threads do not keep the process alive, so open client
                                // connections do not block shutdown.
                                IsBackground = true,
                                Name = client.Client.RemoteEndPoint + " RTMP Client"
                            }.Start(client);
                        }
                        catch (SocketException e)
                        {
                            // Stopping the listener while accept is blocked surfaces as an
                            // Interrupted socket error, which is expected during Stop and is not
                            // logged.
                            if (e.SocketErrorCode != SocketError.Interrupted)
                            {
                                Logger.LogMessage("RtmpServer: {0}", LogMessageType.Error,
                                    e, e.GetExceptionMessage());
                            }
                        }
                        catch (Exception exception)
                        {
                            // Close whatever client we were able to get and log the exception
                            if (client != null) client.Close();
                            // Covers failures after accept, such as reading the remote endpoint or
                            // starting the thread; the client is closed and the loop keeps
                            // accepting.
                            Logger.LogMessage("RtmpServer: {0}", LogMessageType.Error,
                                exception, exception.GetExceptionMessage());
                        }
                    }
                }
                catch (SocketException e)
                {
                    // Raised by the listener's Start when another socket already holds the port;
                    // the thread then ends without accepting anything.
                    if (e.SocketErrorCode == SocketError.AddressAlreadyInUse)
                    {
                        Logger.LogMessage("RtmpServer: Could not start RTMP Server - port {0} already in use.",
                            LogMessageType.Error,
                            port);
                    }
                    else
                    {
                        Logger.LogMessage("RtmpServer: RTMP Server - {0}", LogMessageType.Error,
                            e, e.GetExceptionMessage());
                    }
                }
                catch (Exception e)
                {
                    Logger.LogMessage("RtmpServer: RTMP Server - {0}", LogMessageType.Error,
                        e, e.GetExceptionMessage());
                }
                finally
                {
                    // Runs however the loop ended, so after a failure Stop returns at once and a
                    // later Start can launch a fresh thread.
                    IsRunning = false;

                    Logger.LogMessage("RtmpServer: Listening on TCP Port {0} has ended.", LogMessageType.Success,
                        port);
                }
            }
            catch
            {
                // safety net here
            }
        }

        private void ClientHandler(object data)
        {
            TcpClient client = null;
            NetworkStream clientStream = null;
            try
            {
                client = (TcpClient) data;
                clientStream = client.GetStream();
                // Both timeouts are 15000 ms, so a silent peer during the handshake or first read
                // raises an exception rather than holding the thread forever.
                clientStream.ReadTimeout = 15000;
                clientStream.WriteTimeout = 15000;

                RtmpProtocol session = new RtmpProtocol(new RtmpRawTransport(clientStream));
                // The server side of the RTMP handshake must finish before any message can be
                // read.
                session.InitServer();

                // Only this first message is examined; anything other than an invoke closes the
                // session.
                RtmpPacket packet = session.Read();
                if (packet.PacketType == (int) MsgType.rtmpMsgInvoke)
                {
                    // The invoke payload decodes into the command name, the transaction id, the
                    // command object, then any extra arguments. The id arrives as a boxed double,
                    // so it is unboxed to double before the int cast: 2.0 becomes 2.
                    ArrayList values = new ActionMessageFormat().GetValueTypes(packet.Payload);
                    string proc = (String) values[0];
                    int txId = (int) (double) values[1];
                    AnonymousObject cmdObj = (AnonymousObject) values[2];

                    ArrayList parameters = new ArrayList();
                    for (int i = 3; i < values.Count; i++)
                        parameters.Add(values[i]);

                    if (proc == "connect")
                    {
                        // The "app" property of the command object names the mount point looked up
                        // in stations; a missing mount, a stopped mount or a non-RTMP encoder
                        // closes the session.
                        var app = (String) cmdObj.Properties["app"];
                        MountPoint mountpoint = stations.FindMount(app);
                        if (mountpoint != null)
                        {
                            if (mountpoint.IsRunning)
                            {
                                if (mountpoint.Server.EncoderType == EncoderType.RTMP)
                                {
                                    // The reply holds "_result", the echoed transaction id as a
                                    // double, a server properties object and a status object.
                                    // Echoing the id lets the client match this reply to its
                                    // connect.
                                    AnonymousObject connObj = new AnonymousObject(new KeyValueQueue<object>());
                                    connObj.Properties.Add("fmsVer", "FMS/3,0,0,1157");
                                    connObj.Properties.Add("capabilities", 31.0);

                                    AnonymousObject infoObj = new AnonymousObject(new KeyValueQueue<object>());
                                    infoObj.Properties.Add("level", "status");
                                    infoObj.Properties.Add("code", "NetConnection.Connect.Success");
                                    infoObj.Properties.Add("description", "Connection succeeded.");
                                    infoObj.Properties.Add("objectEncoding", 0.0);

                                    values = new ArrayList();
                                    values.Add("_result");
                                    values.Add((double) txId);
                                    values.Add(connObj);
                                    values.Add(infoObj);

                                    ActionMessageFormat format = new ActionMessageFormat();
                                    byte[] payload = format.WriteValueTypes(values);
                                    // The reply reuses the request's timestamp and stream number.
                                    session.Write(new RtmpPacket(packet.TimeStamp, (int) MsgType.rtmpMsgInvoke,
                                        packet.StreamNumber, payload));

                                    // The rest of the session runs inside the mount's server on
                                    // this client thread; the handler's work ends when that call
                                    // returns.
                                    mountpoint.Server.RtmpProcessor(session);
                                }
                                else
                                {
                                    session.Close();
                                }
                            }
                            else
                            {
                                session.Close();
                            }
                        }
                        else
                        {
                            session.Close();
                        }
                    }
                    else
                    {
                        session.Close();
                    }
                }
                else
                {
                    // Each rejected path ends here or above by closing the session, after which
                    // the thread exits.
                    session.Close();
                }
            }
            catch (Exception e)
            {
                // No matter what happens, close the client connection
                try
                {
                    // The stream and client are closed directly because the session may not exist
                    // when the failure happened. The surrounding empty catch keeps any error from
                    // this cleanup or from logging off the client thread.
                    if (clientStream != null) clientStream.Close();
                    if (client != null) client.Close();
                    Logger.LogMessage("RtmpServer: {0}", LogMessageType.Error,
                        e, e.GetExceptionMessage());
                }
                catch
                {
                }
            }
        }

        #endregion
    }
}
