/*
 * Accepts TCP connections on a configured port and routes each one by the first word of its first
 * line. A background listener thread runs the accept loop and starts one background thread per
 * connection, passing along the socket and the UTC accept time. SOURCE requests either deliver
 * cue-point XML, which is converted and handed to the cue-point processor, or hand the stream to a
 * running mount's Icecast processor. GET requests update metadata, return a heartbeat XML
 * document, or attach a listener to a mount; anything else is closed. Start and Stop share the
 * volatile isRunning flag with the accept loop, and Stop ends the loop by stopping the listener.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using SolbeVex.Common;
using SolbeVex.Common.Collections;
using SolbeVex.Common.CuePoints.AlredorCue;
using SolbeVex.Common.IO.Streams;
using SolbeVex.Common.Logging;
using SolbeVex.MediaProxy.Core;
using SolbeVex.MediaProxy.CuepointConverters;
using SolbeVex.MediaProxy.Format;
using SolbeVex.MediaProxy.Processors;

using Logger =
    SolbeVex.Common.Logging.Logger;

namespace SolbeVex.MediaProxy.Listeners
{
    public class StreamServer
    {
        /// <summary>
        /// The trailing blank line ends the header block, so a client sees a complete status with
        /// no headers.
        /// </summary>
        public static readonly byte[] HttpReply200OK =
            Encoding.UTF8.GetBytes("HTTP/1.0 200 OK" + Environment.NewLine + Environment.NewLine);

        public static readonly byte[] HttpReply401Unauthorized =
            Encoding.UTF8.GetBytes("HTTP/1.0 401 Unauthorized" + Environment.NewLine + Environment.NewLine);

        public static readonly byte[] ShoutCastReplyOK =
            Encoding.UTF8.GetBytes(String.Format("OK2{0}icy-caps:11{0}{0}", Environment.NewLine));

        public static readonly byte[] ShoutCastReplyInvalidPassword =
            Encoding.UTF8.GetBytes("invalid password" + Environment.NewLine);

        /// <summary>
        /// Port passed to TcpListener; it is also quoted in the port-in-use log message.
        /// </summary>
        private readonly int internalPort;
        /// <summary>
        /// Serializes Start and Stop so two callers cannot both create or both stop the listener
        /// thread.
        /// </summary>
        private readonly object SyncRoot = new object();
        /// <summary>
        /// Volatile because the accept loop reads it on its own thread without taking SyncRoot.
        /// </summary>
        private volatile bool isRunning;
        /// <summary>
        /// Created on the listener thread and stopped from Stop's thread; it stays null until
        /// StartListeningServer runs.
        /// </summary>
        private TcpListener serverListener;
        private Thread threadInternalServer;
        private Stations stations;
        private CuePointProcessor cuePointProcessor;

        /// <summary>
        /// Initializes a new instance of the <see cref="StreamServer"/> class.
        /// </summary>
        /// <param name="listeningPort">The listening port.</param>
        /// <param name="stations">The stations.</param>
        /// <param name="cuePointProcessor">The cue point processor.</param>
        public StreamServer(int listeningPort, Stations stations,
                            CuePointProcessor cuePointProcessor)
        {
            internalPort = listeningPort;
            this.stations = stations;
            this.cuePointProcessor = cuePointProcessor;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is running.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is running; otherwise, <c>false</c>.
        /// </value>
        public bool IsRunning
        {
            get { return isRunning; }
            // Only assigns when the value changes.
            private set
            {
                if (isRunning != value)
                {
                    isRunning = value;
                }
            }
        }

        /// <summary>
        /// Must be assigned before Start or Stop, because Stop and every error path log through it
        /// without a null check.
        /// </summary>
        public SolbeVex.Common.Logging.Logger.ILogger Logger { get; set; }
        /// <summary>
        /// Left unset, it is TimeSpan.Zero, and Join returns at once with whether the thread has
        /// already finished.
        /// </summary>
        public TimeSpan StopTimeout { get; set; }

        /// <summary>
        /// Inicia los servicios de listening de solicitudes de conexion clientes.
        /// </summary>
        public void Start()
        {
            lock (SyncRoot)
            {
                // A second Start while running does nothing, so only one listener thread exists at
                // a time.
                if (isRunning == false)
                {
                    isRunning = true;
                    threadInternalServer = new Thread(StartListeningServer);
                    // Background, so a listener thread that is still running does not keep the
                    // process alive at exit.
                    threadInternalServer.IsBackground = true;
                    threadInternalServer.Name = "Icecast Stream Server";
                    threadInternalServer.Start();
                }
            }
        }

        /// <summary>
        /// Detiene los servicios de server.
        /// </summary>
        public void Stop()
        {
            Logger.LogMessage("Stopping all threads...", SolbeVex.Common.Logging.LogMessageType.Informational);
            lock (SyncRoot)
            {
                if (isRunning)
                {
                    // Cleared before stopping the listener so the accept loop sees false when
                    // AcceptTcpClient throws and does not loop again.
                    isRunning = false;
                    if (serverListener != null)
                    {
                        serverListener.Stop();
                    }

                    // If the listener thread does not finish within StopTimeout, it is aborted and
                    // given one more StopTimeout to end.
                    if (!threadInternalServer.Join(StopTimeout))
                    {
                        threadInternalServer.Abort();
                        threadInternalServer.Join(StopTimeout);
                    }
                }
            }
        }

        private void StartListeningServer()
        {
            try
            {
                // IPAddress.Any binds every local interface on internalPort.
                serverListener = new TcpListener(IPAddress.Any, internalPort);

                try
                {
                    // Se empieza a escuchar sobre el puerto configurado
                    serverListener.Start();

                    // AcceptTcpClient blocks, so the flag is only rechecked after a connection
                    // arrives or after Stop interrupts the call.
                    while (isRunning)
                    {
                        TcpClient clientSocket = null;

                        try
                        {
                            // Se obtiene el cliente  (esta operacion es bloqueante)
                            clientSocket = serverListener.AcceptTcpClient();
                            // Captured right after accept; it becomes the cue-point timestamp for
                            // SOURCE and metadata requests.
                            DateTime acceptTime =
                                DateTime.UtcNow;
                            Thread ClientThread = new Thread(ClientHandler);
                            ClientThread.IsBackground = true;
                            ClientThread.Name = clientSocket.Client.RemoteEndPoint + " Client";
                            // ClientHandler unpacks this array by position, so the order (socket
                            // first, then time) must stay as it is.
                            ClientThread.Start(new object[]
          { // Se pasa el cliente como parametro al thread del cliente individual.
            clientSocket,acceptTime
          });
                        }
                        catch (SocketException se)
                        {
                            // Se ignora la excepcion que ocasiona el llamado a server.Stop()
                            // Dicha excepcion representa el cierre del server (System.Net.Sockets.SocketError.Interrupted)
                            if (se.SocketErrorCode !=
                                SocketError.Interrupted)
                            {
                                // Interrupted is the expected result of serverListener.Stop()
                                // during shutdown, so only other socket errors are logged, and the
                                // loop continues.
                                Logger.LogMessage("StreamServer: {0}", SolbeVex.Common.Logging.LogMessageType.Error, se,
                                                  se.GetExceptionMessage());
                            }
                        }
                        catch (Exception ex)
                        {
                            // If anything after the accept fails, such as creating the thread, the
                            // accepted socket is closed here because no handler will own it.
                            if (clientSocket != null)
                            {
                                clientSocket.Close();
                            }
                            Logger.LogMessage("StreamServer: {0}", SolbeVex.Common.Logging.LogMessageType.Error,
                                                ex,
                                                ex.GetExceptionMessage());
                        }
                    }
                }
                catch (SocketException sEx)
                {
                    string msg =
                        sEx.GetExceptionMessage();

                    // Raised by serverListener.Start when the port is taken; the log message then
                    // tells the operator which port conflicts.
                    if (sEx.SocketErrorCode == SocketError.AddressAlreadyInUse)
                    {
                        msg = String.Format(
                            "StreamServer: An application is using the same TCP port as the Media Proxy (Port: {0}).{1}You must stop the other application and restart the Media Proxy.",
                            internalPort, Environment.NewLine);
                    }

                    Logger.LogMessage(msg, LogMessageType.Error, sEx);
                }
                catch (Exception ex)
                {
                    Logger.LogMessage("StreamServer: {0}", SolbeVex.Common.Logging.LogMessageType.Error, ex,
                                        ex.GetExceptionMessage());
                }

                Logger.LogMessage("StreamServer: Listening on TCP Port {0} has ended.",
                                    SolbeVex.Common.Logging.LogMessageType.FlowTrace, internalPort);
            }
            catch
            {
            }

            // Cleared on every exit path, including a failed Start of the listener, so IsRunning
            // reports false and a later Start creates a fresh listener thread.
            isRunning = false;
        }

        /// <summary>
        /// Attends the client's request and redirect to the appropriate handler.
        /// </summary>
        /// <param name="data">The data.</param>
        private void ClientHandler(object data)
        {
            // The outer catch swallows anything the inner handler does not, such as a failed cast
            // of the thread argument, so a client thread never ends with an unhandled exception.
            try
            {
                // Recupero los datos del cliente desde del parametro
                object[] clientData =
                    data as Object[];

                // Index 0 holds the TcpClient and index 1 the accept DateTime, matching the array
                // built in the accept loop.
                TcpClient tcpClient =
                    clientData[0] as TcpClient;

                UnixDateTime timeStamp =
                    UnixDateTime.Convert((DateTime)clientData[1]);

                BufferedNetworkStream networkStream =
                    null;

                try
                {
                    // Se obtiene el mount point para leer el stream
                    networkStream =
                        new BufferedNetworkStream(tcpClient.GetStream());

                    // Timeout de lectura y escritura de la conexion seteado a 15 seg.
                    networkStream.ReadTimeout = 15000;
                    // Both timeouts are 15000 ms, so a client that stops sending or reading
                    // mid-request makes the call throw, and the catch below closes the connection.
                    networkStream.WriteTimeout = 15000;

                    // Obtenemos los verbos del primer mensaje de la conexion
                    string[] startVerbs =
                        networkStream.ReadLine().Split(new Char[] { ' ' });

                    // De acuerdo al verbo inicial,derivar al subproceso correspondiente
                    switch (startVerbs[0].ToUpper())
                    {
                        // The request line is split on single spaces, so "SOURCE /live HTTP/1.0"
                        // gives verbs SOURCE, /live and HTTP/1.0; ToUpper makes the verb match
                        // case-insensitive.
                        case "SOURCE":
                            // On success the handlers own the stream: each one closes it or passes
                            // it to a mount, and this method does not close it.
                            SourceHandler(networkStream, startVerbs, timeStamp);
                            break;

                        case "GET":
                            GetHandler(networkStream, startVerbs, timeStamp);
                            break;

                        case "POST":
                            PostHandler(networkStream, startVerbs);
                            break;

                        default:
                            DefaultHandler(networkStream, startVerbs);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Reached when a handler throws; both the stream and the socket are closed
                    // before the error is logged.
                    if (networkStream != null)
                    {
                        networkStream.Close();
                    }

                    if (tcpClient != null)
                    {
                        tcpClient.Close();
                    }
                    Logger.LogMessage("StreamServer: {0}", SolbeVex.Common.Logging.LogMessageType.Error,
                                        ex,
                                        ex.GetExceptionMessage());
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opera sobre una solicitud de un Source Client.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="startVerbs">The start verbs.</param>
        private void SourceHandler(BufferedNetworkStream stream, String[] startVerbs, UnixDateTime connectionTime)
        {
            // Slashes are trimmed from both ends, so "/STDXML" and "STDXML/" both become "STDXML";
            // the comparisons below are case-sensitive.
            string mountPoint =
                startVerbs[1].Trim(new Char[] { '/' });
            if (mountPoint == "STDXML" ||
                mountPoint == "ANDOXML" ||
                mountPoint == "CUEPOINTXML")
            {
                // Consumes the remaining header lines so that the buffered data that follows
                // starts with the XML body.
                stream.ReadToEmpty();
                // STDXML bodies end with </stdxml>; ANDOXML and CUEPOINTXML bodies end with
                // </nowplaying>.
                string endTag =
                    mountPoint == "STDXML" ? "</stdxml>" : "</nowplaying>";
                byte[][] pattern =
                    GetStringMask(endTag);
                // The end tag's byte length is added to the count BufferDataUntil returns, so the
                // read below includes the closing tag.
                int bufferSize =
                    stream.BufferDataUntil(pattern[0], pattern[1]) + pattern[0].Length;

                byte[] xmlStream =
                    new byte[bufferSize];

                // Only bufferSize bytes are read; any bytes after the end tag are left unread when
                // the stream is closed.
                stream.Read(xmlStream, 0, bufferSize);

                // Ok to Source.
                stream.Write(HttpReply200OK, 0,
                             HttpReply200OK.Length);

                // Se cierra la conexion con el cliente que mando el source.
                stream.Close();

                string cuePointXml =
                    Encoding.UTF8.GetString(xmlStream).Trim();

                stwcue cuePoint;
                if (mountPoint == "STDXML")
                {
                    // Handle XMLStd Metadata
                    cuePoint =
                        new StdXmlToAlredorCueConverter() { Logger = this.Logger.GetLogger() }.Convert(cuePointXml, connectionTime);
                }
                else // Andorran CuePoint
                {
                    // ANDOXML and CUEPOINTXML both go through the same converter, which also
                    // receives the station list.
                    cuePoint =
                        new AndoToAlredorCueConverter() { Logger = this.Logger.GetLogger() }.Convert(cuePointXml, connectionTime, this.stations);
                }

                try
                {
                    // process the cue point
                    this.cuePointProcessor.Process(cuePoint);
                }
                catch (ArgumentException ex)
                {
                    // Only ArgumentException is handled here; any other exception from Process
                    // propagates to ClientHandler, which logs it.
                    this.Logger.LogMessage("Error processing AlredorCuePoint{0}{1}", LogMessageType.Error,
                                            ex, Environment.NewLine, cuePointXml);
                }
            }
            else
            {
                // Any other mount name is treated as an audio source for that mount.
                MountPoint mount =
                    stations.FindMount(mountPoint);

                if (mount != null)
                {
                    if (mount.IsRunning)
                    {
                        // Only Icecast or unset encoder types get the stream; for a mount of any
                        // other type, a stopped mount, or an unknown mount, the connection is
                        // closed with no reply.
                        if (mount.Server.EncoderType == EncoderType.Icecast
                            || mount.Server.EncoderType == EncoderType.None)
                        {
                            mount.Server.IcecastProcessor(stream);
                        }
                        else
                        {
                            stream.Close();
                        }
                    }
                    else
                    {
                        stream.Close();
                    }
                }
                else
                {
                    stream.Close();
                }
            }
        }

        /// <summary>
        /// Returns the end tag as uppercase ASCII bytes in slot 0 and a per-byte mask in slot 1;
        /// for "&lt;/stdxml&gt;" that is "&lt;/STDXML&gt;" and FF FF DF DF DF DF DF DF FF.
        /// </summary>
        private byte[][] GetStringMask(string match)
        {
            byte[][] mask =
                new byte[2][];
            mask[0] =
                Encoding.ASCII.GetBytes(match.ToUpper());

            byte[] wordMask =
                new byte[match.Length];

            for (int i = 0; i < match.Length; i++)
            {
                // ANDing a byte with 0xDF clears bit 0x20, the only difference between ASCII lower
                // and upper case letters, e.g. 'n' 0x6E & 0xDF = 0x4E 'N'; other characters keep
                // all bits.
                wordMask[i] = (Char.IsLetter(match[i]) ? (byte)0xDF : (byte)0xFF);
            }

            mask[1] =
                wordMask;

            return mask;
        }

        /// <summary>
        /// Obtains the content of a stream request.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="startVerbs">The start verbs sent from client.</param>
        /// <param name="timeStamp">The time stamp of when the request packet was received.</param>
        private void GetHandler(BufferedNetworkStream stream, String[] startVerbs, UnixDateTime timeStamp)
        {
            // Splits only at the first '?', so "/admin/metadata?mount=x&song=a" gives the path
            // "/admin/metadata" and the query "mount=x&song=a".
            String[] parts =
                startVerbs[1].Split(new char[] { '?' }, 2);

            string mountPoint =
                parts[0];

            switch (mountPoint)
            {
                case "/admin/metadata":
                    if (parts.Length == 2)
                    {
                        KeyValueQueue<string> parameters =
                            BufferedNetworkStream.GetRequestMap(parts[1]);

                        // Only the mount's source may update its metadata.
                        MountPoint metadataMount =
                            stations.FindMount(parameters["mount"]);
                        // Authorization comes from the request's remaining headers; an unknown
                        // mount or a rejected header gets 401 and the connection is closed.
                        if (metadataMount == null ||
                            !metadataMount.Server.IsSourceAuthorized(BufferedNetworkStream.GetHeaderMap(stream.ReadToEmpty())["authorization"]))
                        {
                            stream.Write(HttpReply401Unauthorized, 0, HttpReply401Unauthorized.Length);
                            stream.Close();
                            break;
                        }

                        string song = "";
                        string artist = "";

                        // Splits at the first '-' with no trimming: "Title-Artist" gives song
                        // "Title" and artist "Artist", "Title - Artist" gives "Title " and "
                        // Artist", and "Title" leaves artist empty.
                        string[] songAndArtist =
                            parameters["song"].Split(new char[] { '-' }, 2);
                        song = songAndArtist[0];
                        if (songAndArtist.Length == 2)
                        {
                            artist = songAndArtist[1];
                        }

                        // Ok to Source.
                        stream.Write(HttpReply200OK, 0, HttpReply200OK.Length);

                        // Se cierra la conexion con el cliente que mando el source.
                        stream.Close();

                        // It's a ICY Metadata post!

                        stwcue cuePoint =
                            new IcyMetaDataToAlredorCueConverter() { Logger = this.Logger.GetLogger() }.Convert(song, artist, parameters["mount"], timeStamp);

                        try
                        {
                            // process the cue point
                            this.cuePointProcessor.Process(cuePoint);
                        }
                        catch (ArgumentException ex)
                        {
                            this.Logger.LogMessage("Error processing AlredorCuePoint{0}{1}", LogMessageType.Error,
                                                    ex, Environment.NewLine, startVerbs[1]);
                        }
                    }
                    else
                    {
                        // A metadata request without a query string is closed without any reply.
                        stream.Close();
                    }
                    break;

                // The path match is exact and case-sensitive, unlike the SOURCE verb match.
                case "/HEARTBEAT":
                    Stopwatch timer =
                        new Stopwatch();
                    timer.Start();

                    StringBuilder buffer =
                        new StringBuilder();
                    buffer.Append("<?xml version=\"1.0\" encoding=\"utf-16\"?>");
                    buffer.Append("<MediaProxy xmlns=\"www.broadcastnode.example\">");

                    string stayAlive =
                        String.Empty;
                    string sequence =
                        "0";
                    // For "GET /HEARTBEAT station seq:5", the third word names the station and the
                    // fourth carries the sequence after its colon.
                    if (startVerbs.Length > 2)
                    {
                        stayAlive =
                            startVerbs[2].Trim();
                    }
                    if (startVerbs.Length > 3)
                    {
                        try
                        {
                            // A fourth word without a colon makes index 1 throw; the catch then
                            // omits the sequence-number element and the reply is still sent.
                            sequence = startVerbs[3].Split(new char[] { ':' })[1];
                            buffer.AppendFormat("<sequence-number>{0}</sequence-number>", sequence);
                        }
                        catch (Exception)
                        {

                        }
                    }

                    // With no station name, or an unknown one, the reply holds only the root
                    // element and, if given, the sequence number.
                    if (!String.IsNullOrEmpty(stayAlive))
                    {
                        // Find the station and send the heart beat of each mount
                        Station station =
                            this.stations.Find(stayAlive);


                        if (station != null)
                        {
                            foreach (MountPoint mp in station.MountPointList)
                            {
                                // One mountpoint element per mount of the station, with its
                                // router's HeartBeat value in string form.
                                buffer.AppendFormat("<mountpoint><name>{0}</name><heartbeat>{1}</heartbeat></mountpoint>", mp.Name, mp.Router.HeartBeat.ToString());
                            }
                        }
                    }

                    buffer.Append("</MediaProxy>");
                    buffer.Append(Environment.NewLine + Environment.NewLine);

                    timer.Stop();

                    // Reply CRLF.CRLF to HTTP.
                    byte[] reply =
                        Encoding.UTF8.GetBytes(buffer.ToString());

                    stream.Write(reply, 0, reply.Length);
                    stream.Close();
                    break;

                default:
                    string mount =
                        String.Empty;
                    if (startVerbs.Length > 1)
                    {
                        // Any other GET path is taken as a listener request for the mount named by
                        // the path without its slashes.
                        mount =
                            startVerbs[1].Trim(new Char[] { '/' });
                    }
                    if (!String.IsNullOrEmpty(mount))
                    {
                        MountPoint mp =
                            this.stations.FindMount(mount);

                        // This path checks the mount's Processor.IsRunning, whereas the SOURCE
                        // path checks the mount's own IsRunning.
                        if (mp != null &&
                            mp.Processor.IsRunning)
                        {
                            // The mount takes over the stream here, so it is not closed in this
                            // method.
                            mp.ClientConnected(stream);
                        }
                        else
                        {
                            stream.Close();
                        }
                    }
                    else
                    {
                        stream.Close();
                    }
                    break;
            }
        }

        /// <summary>
        /// Handles a POST client request.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="startVerbs">The start verbs sent by the client in its request.</param>
        private void PostHandler(BufferedNetworkStream stream, String[] startVerbs)
        {
            // POST requests are closed at once with no reply.
            stream.Close();
        }

        /// <summary>
        /// Handles what a client does if make a wrong request.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="startVerbs">The start verbs.</param>
        private void DefaultHandler(BufferedNetworkStream stream, String[] startVerbs)
        {
            // Unrecognised verbs are closed at once with no reply.
            stream.Close();
        }
    }
}
