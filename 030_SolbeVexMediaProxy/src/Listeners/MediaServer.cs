/*
 * Accepts live media sources for one named mount and hands each accepted connection on through
 * OnSourceConnected with its parsed content type. Start launches a single background thread that,
 * by EncoderType, either listens on two TCP ports for SHOUTCast sources and admin.cgi metadata
 * updates, or repeatedly dials out to SourceServerEndpoint with an HTTP GET until it streams.
 * IcecastProcessor and RtmpProcessor are public entry points that take an already-open stream or
 * session. Each accepted source sets StartTime and EncoderVersion, and metadata updates become
 * cues passed to CuePointProcessor. Stop, also called when the endpoint or encoder type changes,
 * clears IsRunning and stops the listeners so the blocked accept loops end.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using SolbeVex.Common;
using SolbeVex.Common.Collections;
using AlredorCue = SolbeVex.Common.CuePoints.AlredorCue;
using SolbeVex.Common.IO.Streams;
using SolbeVex.Common.Logging;
using SolbeVex.MediaProxy.CuepointConverters;
using SolbeVex.MediaProxy.Format;
using SolbeVex.MediaProxy.Processors;
using Logger = SolbeVex.Common.Logging.Logger;
using UnixDateTime = SolbeVex.Common.UnixDateTime;

namespace SolbeVex.MediaProxy.Listeners
{
    public class MediaServer
    {
        #region Event Handlers
        /// <summary>
        /// Raised only when IsRunning actually changes value; the empty delegate lets it be invoked
        /// without a null check.
        /// </summary>
        public event Action OnModified = delegate { };

        /// <summary>
        /// Raised once per accepted source with a protocol wrapper around its connection and the
        /// parsed content type; handlers run synchronously on the thread that accepted the source.
        /// </summary>
        public event Action<Protocol, ContentType> OnSourceConnected = delegate { };
        #endregion
        #region variables
        private EncoderType encoderType;
        /// <summary>
        /// Volatile because the accept loops read it on worker threads while Start, Stop and
        /// ShoutcastServer write it.
        /// </summary>
        private volatile bool isRunning;
        /// <summary>
        /// The worker created by Start; Stop joins it and dereferences it, which works because
        /// IsRunning only becomes true through Start.
        /// </summary>
        private Thread mediaServerThread;
        private string name;
        /// <summary>
        /// Bound to SourceServerEndpoint's own port and used for admin.cgi metadata requests.
        /// </summary>
        private TcpListener shoutcastMetadataListener;

        /// <summary>
        /// Bound to SourceServerEndpoint's port plus one and used for source connections.
        /// </summary>
        private TcpListener shoutcastSourceListener;
        private IPEndPoint sourceServerEndpoint;
        /// <summary>
        /// Serialises Start and Stop so two callers cannot both create a worker or both tear it
        /// down.
        /// </summary>
        private readonly object SyncRoot = new object();
        #endregion

        #region Constructors
        public MediaServer()
        {
            // A non-null placeholder so the SourceServerEndpoint setter can compare against it on
            // the first assignment.
            sourceServerEndpoint = new IPEndPoint(IPAddress.None, 0);
        }
        #endregion

        #region Properties

        public Logger.ILogger Logger { get; set; }

        public String Name
        {
            get { return name; }

            set { name = value; }
        }

        public IPEndPoint SourceServerEndpoint
        {
            get { return sourceServerEndpoint; }

            set
            {
                // A null value is ignored and the old endpoint kept.
                if (value != null)
                {
                    // Only a change of address or port counts. Stop is called but Start is not, so
                    // the caller must start again to listen on or dial the new endpoint.
                    if (!sourceServerEndpoint.Address.Equals(value.Address) || sourceServerEndpoint.Port != value.Port)
                    {
                        sourceServerEndpoint = value;
                        Stop();
                    }
                }
            }
        }

        public DateTime StartTime { get; private set; }

        public EncoderType EncoderType
        {
            get { return encoderType; }

            set
            {
                // As with the endpoint, a change stops a running server without restarting it,
                // since the worker picks its mode only once at thread start.
                if (encoderType != value)
                {
                    encoderType = value;
                    Stop();
                }
            }
        }

        public CuePointProcessor CuePointProcessor { get; set; }

        /// <summary>
        /// The mount's password: a source and a metadata update must give it.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Empty for RTMP, SHOUTCast and dial-out sources; for Icecast it holds the bracketed text
        /// from the User-Agent header.
        /// </summary>
        public string EncoderVersion { get; private set; }

        public bool IsRunning
        {
            get { return isRunning; }
            private set
            {
                // Redundant writes return early, so OnModified does not fire twice when Stop and
                // ShoutcastServer's finally block both set false.
                if(isRunning == value) return;
                isRunning = value;
                this.OnModified();
            }
        }
        /// <summary>
        /// Used by Stop for two waits, before and after Abort; a zero value makes each Join only a
        /// check of whether the thread has ended.
        /// </summary>
        public TimeSpan StopTimeout { get; set; }

        #endregion

        #region Public Methods

        public void Start()
        {
            lock (SyncRoot)
            {
                if (!IsRunning)
                {
                    // Set before the thread starts so the worker loops, which test IsRunning
                    // first, do not exit at once.
                    IsRunning = true;
                    mediaServerThread = new Thread(SourceServerThread);
                    // A background thread does not keep the process alive on shutdown.
                    mediaServerThread.IsBackground = true;
                    mediaServerThread.Name = Name + " Media Server";
                    Logger.LogMessage("Starting MediaServer Thread [{0}]", LogMessageType.Info, mediaServerThread.ManagedThreadId);
                    mediaServerThread.Start();
                }
            }
        }

        public void Stop()
        {
            lock (SyncRoot)
            {
                if (!IsRunning) return;
                Logger.LogMessage("Stopping Thread [{0}] ...", LogMessageType.Info, mediaServerThread.ManagedThreadId);

                // Cleared before the listeners are stopped so the accept loops, woken by the
                // resulting SocketException, see false and leave.
                IsRunning = false;

                if (shoutcastSourceListener != null)
                {
                    shoutcastSourceListener.Stop();
                    shoutcastSourceListener = null;
                }
                if (shoutcastMetadataListener != null)
                {
                    shoutcastMetadataListener.Stop();
                    shoutcastMetadataListener = null;
                }
                // Join returns false when the thread is still running after StopTimeout, for
                // example while MmsServer sleeps between attempts.
                if (!mediaServerThread.Join(StopTimeout))
                {
                    mediaServerThread.Abort();
                    mediaServerThread.Join(StopTimeout);
                }
            }
        }

        public void RtmpProcessor(RtmpProtocol session)
        {
            // Used only in the log line; the event gets ContentType.ApplicationFCS.
            const string contentType = "application/x-fcs";
            // No handshake or password check is made here; the start time is simply the moment of
            // connection.
            StartTime = DateTime.UtcNow;
            EncoderVersion = "";

            Logger.LogMessage("MediaServer: {0} Source Connected - Content-Type: {1} (RTMP)", LogMessageType.Success,
                Name, contentType);

            OnSourceConnected(session, ContentType.ApplicationFCS);
        }

        public void IcecastProcessor(BufferedNetworkStream stream)
        {
            // Reads header lines up to the first empty line; the map is then looked up by
            // lower-case header names.
            KeyValueQueue<String> icecastMap = BufferedNetworkStream.GetHeaderMap(stream.ReadToEmpty());

            // IsSourceAuthorized returns false for a null value, so a missing Authorization header
            // is refused with 401 as well.
            if (!IsSourceAuthorized(icecastMap["authorization"]))
            {
                Logger.LogMessage("MediaServer: {0} - Source refused: wrong password", LogMessageType.Warning, Name);
                stream.Write(StreamServer.HttpReply401Unauthorized);
                stream.Close();
                return;
            }

            String encoderVersion = String.Empty;
            long timestamp = 0;

            DateTime startTime;
            String contentType = icecastMap["content-type"] ?? String.Empty;
            ContentType contentTypeEnum = ContentType.Unknown;
            // A content type that ToEnum rejects leaves Unknown, which leads to the rejection
            // branch below.
            try
            {
                contentTypeEnum = contentType.ToEnum<ContentType>();
            }
            catch (Exception)
            {
            }

            if (!String.IsNullOrEmpty(icecastMap["user-agent"]))
            {
                // Captures the text after the first '[' up to the next ']': "Enc/2 [1.0.5]" gives
                // "1.0.5"; without a '[' the match fails and the version stays empty.
                Regex r = new Regex(@"\[(?<version>[^]]+)");
                Match m = r.Match(icecastMap["user-agent"]);
                encoderVersion = m.Groups["version"].Value;
            }

            // The encoder's start time is used only when a version and a numeric timestamp header
            // are both present; the timestamp is taken as DateTime ticks, otherwise connection
            // time is used.
            if (encoderVersion != "" &&
                long.TryParse(icecastMap["timestamp"], NumberStyles.Any, CultureInfo.InvariantCulture, out timestamp))
            {
                // The version text must be something Version can parse; otherwise the exception
                // leaves this method before any reply is written.
                var ver = new Version(encoderVersion);

                // For example "1.0.0": the fixed offset is added to the ticks, the result is read
                // as local time and converted to UTC.
                if (ver < new Version(1, 0, 1))
                {
                    startTime = new DateTime(timestamp + 82500000, DateTimeKind.Local).ToUniversalTime();
                }
                else if (ver < new Version(1, 1))
                {
                    startTime = new DateTime(timestamp, DateTimeKind.Local).ToUniversalTime();
                }
                else
                {
                    startTime = new DateTime(timestamp, DateTimeKind.Utc);
                }
            }
            else
            {
                startTime = DateTime.UtcNow;
            }

            // Only a recognised content type gets the 200 reply and updates StartTime and
            // EncoderVersion; an unknown one gets no reply and the stream is closed.
            if (ContentType.Unknown != contentTypeEnum)
            {
                stream.Write(StreamServer.HttpReply200OK);
                EncoderVersion = encoderVersion;
                StartTime = startTime;

                Logger.LogMessage(
                    "MediaServer: {0} Source Connected - Encoder v{1} StartTime: {2} Content-Type: {3} ({4})",
                    LogMessageType.Success,
                    Name, EncoderVersion, StartTime.ToLocalTime(), contentType, encoderType);

                // The stream is not closed by this class after the hand-off.
                OnSourceConnected(new RawProtocol(stream), contentTypeEnum);
            }
            else
            {
                Logger.LogMessage("MediaServer: {0} - Unsupported content type ({1}) ({2})", LogMessageType.Warning,
                    Name,
                    contentType, encoderType);

                stream.Close();
            }
        }

        /// <summary>
        /// True when an "Authorization: Basic" header value holds the user "source" and the mount's
        /// password, as a source client sends them.
        /// </summary>
        public bool IsSourceAuthorized(string authorization)
        {
            const string basic = "Basic ";
            // The "Basic " prefix matches in any letter case; null and any other scheme fail.
            if (authorization == null || !authorization.StartsWith(basic, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            try
            {
                // With Password "pw", only the base64 of "source:pw" matches; a null Password
                // compares against "source:". The comparison is ordinal and case-sensitive, and
                // malformed base64 raises FormatException, which returns false.
                return Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(basic.Length).Trim())) == "source:" + Password;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        #endregion

        #region Private Methods

        private void ShoutcastSourceProcessor(object data)
        {
            try
            {
                // Runs on a per-client thread started by ShoutcastSourceServer with the accepted
                // stream.
                BufferedNetworkStream stream = data as BufferedNetworkStream;
                // The source sends the bare password as its first line, before any headers.
                if (stream.ReadLine() != Password)
                {
                    Logger.LogMessage("MediaServer: {0} - Source refused: wrong password (SHOUTCast)", LogMessageType.Warning, Name);
                    stream.Write(StreamServer.ShoutCastReplyInvalidPassword);
                    stream.Close();
                    return;
                }

                // The password is acknowledged before the header block is read.
                stream.Write(StreamServer.ShoutCastReplyOK);

                KeyValueQueue<String> icecastMap = BufferedNetworkStream.GetHeaderMap(stream.ReadToEmpty());

                // A missing or empty content-type header defaults to audio/mpeg.
                String contentType = !String.IsNullOrEmpty(icecastMap["content-type"])
                    ? icecastMap["content-type"]
                    : "audio/mpeg";

                ContentType contentTypeEnum = ContentType.Unknown;
                try
                {
                    contentTypeEnum = contentType.ToEnum<ContentType>();
                }
                catch (Exception)
                {
                }

                if (ContentType.Unknown != contentTypeEnum)
                {
                    StartTime = DateTime.UtcNow;
                    EncoderVersion = "";
                    Logger.LogMessage("MediaServer: {0} Source Connected - Content-Type: {1} (SHOUTCast)",
                        LogMessageType.Success,
                        Name, contentType);

                    OnSourceConnected(new RawProtocol(stream), contentTypeEnum);
                }
                else
                {
                    Logger.LogMessage("MediaServer: {0} - Unsupported content type ({1}) (SHOUTCast)",
                        LogMessageType.Error, Name, contentType);

                    stream.Close();
                }
            }
            catch (Exception e)
            {
                // The log call has its own guard so a failing logger cannot throw out of the
                // thread, which would end the process.
                try
                {
                    Logger.LogMessage("StreamServer: SHOUTCast Source Processor - {0}", LogMessageType.Error,
                        e, e.GetExceptionMessage());
                }
                catch
                {
                }
            }
        }

        private void ShoutcastMetadataProcessor(object data)
        {
            try
            {
                // ShoutcastMetadataServer passes the accepted stream and its accept-time timestamp
                // in this order.
                object[] data2 = data as object[];
                BufferedNetworkStream stream = data2[0] as BufferedNetworkStream;
                UnixDateTime timestamp = data2[1] as UnixDateTime;

                String requestLine = stream.ReadLine();
                // Takes the second space-separated token of the request line and splits it at the
                // first '?': "/admin.cgi?pass=pw&song=A-B" gives "/admin.cgi" and
                // "pass=pw&song=A-B".
                String[] requestSplit = requestLine.Split(' ')[1].Split(new[] { '?' }, 2);

                // Any other path, or a request without a query, is closed with no reply.
                if (requestSplit.Length == 2 &&
                    requestSplit[0] == "/admin.cgi")
                {
                    KeyValueQueue<String> parameters = BufferedNetworkStream.GetRequestMap(requestSplit[1]);

                    String password = parameters["pass"];
                    // A mismatch gets 401 and no cue is produced.
                    if (password != Password)
                    {
                        stream.Write(StreamServer.HttpReply401Unauthorized);
                        stream.Close();
                        return;
                    }

                    String artist = "";
                    String title = "";

                    // Splits at the first '-' only: "A-B-C" gives artist "A" and title "B-C"; a
                    // value without '-' becomes the artist with an empty title. Pieces are not
                    // trimmed.
                    String[] tokens = parameters["song"].Split(new[] { '-' }, 2);
                    artist = tokens[0];

                    if (tokens.Length == 2)
                    {
                        title = tokens[1];
                    }

                    // The client is answered and released before cue processing, so it does not
                    // wait on CuePointProcessor.
                    stream.Write(StreamServer.HttpReply200OK);
                    stream.Close();

                    // The cue carries the accept time rather than the time this thread got around
                    // to reading the request.
                    AlredorCue.stwcue stwcue = new IcyMetaDataToAlredorCueConverter { Logger = Logger.GetLogger() }
                        .Convert(
                        artist,
                        title,
                        this.Name,
                        timestamp);

                    try
                    {
                        this.CuePointProcessor.Process(stwcue);
                    }
                    catch (ArgumentException e)
                    {
                        this.Logger.LogMessage("Error processing AlredorCuePoint{0}{1}", LogMessageType.Error, e,
                            Environment.NewLine, requestLine);
                    }
                }
                else
                {
                    stream.Close();
                }
            }
            catch (Exception e)
            {
                Logger.LogMessage("StreamServer: SHOUTCast Metadata Processor - {0}", LogMessageType.Error,
                    e, e.GetExceptionMessage());
            }
        }

        private void ShoutcastServer()
        {
            try
            {
                // With an endpoint port of 8000 the metadata listener binds 8000 and the source
                // listener 8001.
                this.shoutcastMetadataListener = new TcpListener(this.sourceServerEndpoint);
                this.shoutcastSourceListener = new TcpListener(this.sourceServerEndpoint.Address, this.sourceServerEndpoint.Port + 1);

                this.Logger.LogMessage("Starting Shoutcast Source Listener port = {0}", LogMessageType.Info, this.shoutcastSourceListener.LocalEndpoint);

                // Both listeners are started on this thread before the metadata thread begins
                // accepting on its listener.
                this.shoutcastSourceListener.Start();
                this.shoutcastMetadataListener.Start();

                new Thread(this.ShoutcastMetadataServer)
                {
                    IsBackground = true,
                    Name = this.Name + " SHOUTCast Metadata"
                }.Start();

                // The source accept loop runs on this thread and returns only when IsRunning turns
                // false.
                this.ShoutcastSourceServer();
            }
            catch (SocketException e)
            {
                // Either bind can fail, so both ports are named in the message.
                if (e.SocketErrorCode == SocketError.AddressAlreadyInUse)
                {
                    this.Logger.LogMessage(
                        "MediaServer: Could not start SHOUTCast Server - port {0} or {1} already in use.",
                        LogMessageType.Error, sourceServerEndpoint.Port, this.sourceServerEndpoint.Port + 1);
                }
                else
                {
                    this.Logger.LogMessage("MediaServer: SHOUTCast Server - {0}", LogMessageType.Error,
                        e, e.GetExceptionMessage());
                }
            }
            catch (Exception e)
            {
                this.Logger.LogMessage("MediaServer: SHOUTCast Server - {0}", LogMessageType.Error,
                    e, e.GetExceptionMessage());
            }
            finally
            {
                // Runs however the server ends, releasing both ports and clearing IsRunning so
                // Start can launch a new worker; a failed bind therefore leaves the server not
                // running.
                if (this.shoutcastSourceListener != null)
                {
                    this.shoutcastSourceListener.Stop();
                    this.shoutcastSourceListener = null;
                }
                if (this.shoutcastMetadataListener != null)
                {
                    this.shoutcastMetadataListener.Stop();
                    this.shoutcastMetadataListener = null;
                }
                this.IsRunning = false;
            }
        }

        private void ShoutcastSourceServer()
        {
            while (this.IsRunning)
            {
                TcpClient client = null;
                BufferedNetworkStream stream = null;
                try
                {
                    // Blocks until a client arrives; Stop's listener shutdown makes it throw
                    // SocketException with SocketError.Interrupted.
                    client = this.shoutcastSourceListener.AcceptTcpClient();
                    stream = new BufferedNetworkStream(client.GetStream());
                    // 15-second read and write timeouts, so a silent client makes its processor
                    // thread fail instead of waiting forever.
                    stream.ReadTimeout = 15000;
                    stream.WriteTimeout = 15000;

                    // Each source gets its own thread so the loop returns to accepting at once.
                    new Thread(this.ShoutcastSourceProcessor)
                    {
                        IsBackground = true,
                        Name = client.Client.RemoteEndPoint + " SHOUTCast Client"
                    }.Start(stream);
                }
                catch (SocketException e)
                {
                    // Interrupted is the expected result of Stop and is not logged.
                    if (e.SocketErrorCode != SocketError.Interrupted)
                    {
                        this.Logger.LogMessage("MediaServer: SHOUTCast Source - {0}", LogMessageType.Error,
                            e, e.GetExceptionMessage());
                    }

                    // Closes only what was created before the failure.
                    if (stream != null)
                    {
                        stream.Close();
                    }
                    if (client != null)
                    {
                        client.Close();
                    }
                }
                catch (Exception e)
                {
                    this.Logger.LogMessage("MediaServer: SHOUTCast Source - {0}", LogMessageType.Error,
                        e, e.GetExceptionMessage());

                    if (stream != null)
                    {
                        stream.Close();
                    }
                    if (client != null)
                    {
                        client.Close();
                    }
                }
            }
        }

        private void ShoutcastMetadataServer()
        {
            try
            {
                while (this.IsRunning)
                {
                    TcpClient client = null;
                    BufferedNetworkStream stream = null;

                    try
                    {
                        client = this.shoutcastMetadataListener.AcceptTcpClient();
                        // Taken before the processor thread starts so the cue reflects when the
                        // request arrived.
                        UnixDateTime timestamp = UnixDateTime.Now;
                        stream = new BufferedNetworkStream(client.GetStream());
                        stream.ReadTimeout = 15000;
                        stream.WriteTimeout = 15000;

                        new Thread(this.ShoutcastMetadataProcessor)
                        {
                            IsBackground = true,
                            Name = client.Client.RemoteEndPoint + " SHOUTCast Client"
                        }.Start(new object[] { stream, timestamp });
                    }
                    catch (SocketException e)
                    {
                        if (e.SocketErrorCode != SocketError.Interrupted)
                        {
                            this.Logger.LogMessage("MediaServer: SHOUTCast Metadata - {0}", LogMessageType.Error,
                                e, e.GetExceptionMessage());
                        }

                        if (stream != null)
                        {
                            stream.Close();
                        }
                        if (client != null)
                        {
                            client.Close();
                        }
                    }
                    catch (Exception e)
                    {
                        this.Logger.LogMessage("MediaServer: SHOUTCast Metadata - {0}", LogMessageType.Error,
                            e, e.GetExceptionMessage());
                        if (stream != null)
                        {
                            stream.Close();
                        }
                        if (client != null)
                        {
                            client.Close();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                try
                {
                    // Last-resort handler whose log call is guarded so nothing escapes the thread.
                    this.Logger.LogMessage("MediaServer: SHOUTCast Metadata - {0}", LogMessageType.Error,
                        e, e.GetExceptionMessage());
                }
                catch
                {
                }
            }
        }

        private bool MmsProcessor(BufferedNetworkStream stream)
        {
            try
            {
                String line = stream.ReadLine();
                // The status line must equal "HTTP/1.0 200 OK" exactly; anything else is logged
                // and the connection closed.
                if (line == "HTTP/1.0 200 OK")
                {
                    String header = stream.ReadToEmpty();
                    KeyValueQueue<String> streamHeader = BufferedNetworkStream.GetHeaderMap(header);
                    String contentType = streamHeader["content-type"] ?? String.Empty;
                    ContentType contentTypeEnum = ContentType.Unknown;
                    try
                    {
                        contentTypeEnum = contentType.ToEnum<ContentType>();
                    }
                    catch (Exception)
                    {
                    }

                    if (ContentType.Unknown != contentTypeEnum)
                    {
                        StartTime = DateTime.UtcNow;
                        EncoderVersion = "";
                        Logger.LogMessage(
                            "MediaServer: {0} Source Connected - Content-Type: {1} (WindowsMediaEncoder)",
                            LogMessageType.Success, Name,
                            contentType);

                        OnSourceConnected(new RawProtocol(stream), contentTypeEnum);
                        // True only after the hand-off, which tells MmsServer to stop retrying.
                        return true;
                    }
                    else
                    {
                        Logger.LogMessage(
                            "MediaServer: {0} - Unsupported content type ({1}) (WindowsMediaEncoder)",
                            LogMessageType.Warning, Name, contentType);

                        stream.Close();
                    }
                }
                else
                {
                    Logger.LogMessage("MediaServer: {0} - Invalid response ({1}) (WindowsMediaEncoder)",
                        LogMessageType.Warning, name, line);

                    stream.Close();
                }
            }
            catch (Exception e)
            {
                // Socket errors, raised directly or wrapped, are logged as a warning that the
                // source stopped; anything else as an error with the exception.
                if (e is SocketException || (e.InnerException is SocketException))
                {
                    Logger.LogMessage("MediaServer: {0} Stopped {1}", LogMessageType.Warning, name,
                        e.GetExceptionMessage());
                }
                else
                {
                    Logger.LogMessage("MediaServer: {0} Exception {1}", LogMessageType.Error, e, name,
                        e.GetExceptionMessage());
                }

                stream.Close();
            }
            return false;
        }

        private void MmsServer()
        {
            while (IsRunning)
            {
                try
                {
                    Logger.LogMessage("MediaServer: {0} Trying to connect to Windows Media Encoder ({1})",
                        LogMessageType.Success,
                        name, sourceServerEndpoint);

                    String request = "GET / HTTP/1.0" +
                                     Environment.NewLine + "Accept: */*" +
                                     Environment.NewLine + "User-Agent: NSPlayer/8.9 WMPMac/8.9.0.3307" +
                                     Environment.NewLine + "Host: " + sourceServerEndpoint +
                                     Environment.NewLine +
                                     "Pragma: no-cache,rate=1.0,stream-time=0,stream-offset=4294967295:4294967295,request-context=3" +
                                     Environment.NewLine + "Pragma: xPlayStrm=1" +
                                     Environment.NewLine + "Pragma: xClientGuid={3300AD50-2C39-46C0-AE0A-7D2F63CDCD27}" +
                                     Environment.NewLine + "Pragma: client-id=4157504463" +
                                     Environment.NewLine + "Pragma: stream-switch-count=1" +
                                     Environment.NewLine + "Pragma: stream-switch-entry=ffff:1:0" +
                                     Environment.NewLine + Environment.NewLine;

                    TcpClient client = new TcpClient();
                    // A failed connect lands in the catch below, after which the loop sleeps and
                    // retries.
                    client.Connect(sourceServerEndpoint);
                    BufferedNetworkStream stream = new BufferedNetworkStream(client.GetStream());
                    stream.ReadTimeout = 15000;
                    stream.WriteTimeout = 15000;
                    stream.Write(Encoding.UTF8.GetBytes(request));

                    if (MmsProcessor(stream))
                    {
                        // After a successful hand-off the thread exits with IsRunning still true,
                        // so Start creates no new worker until Stop is called.
                        break;
                    }
                }
                catch (Exception e)
                {
                    Logger.LogMessage("MediaServer: {0} Could not connect to Windows Media Encoder",
                        e.InnerException is SocketException || e is SocketException
                            ? LogMessageType.Warning
                            : LogMessageType.Error, name);
                }
                // Waits 10 seconds between attempts, also after a rejected response; a Stop during
                // the wait is seen only when the loop next checks IsRunning.
                Thread.Sleep(10000);
            }
        }

        private void SourceServerThread()
        {
            try
            {
                // Any other EncoderType does nothing: the thread logs its exit and IsRunning stays
                // true until Stop.
                switch (this.EncoderType)
                {
                    case EncoderType.SHOUTCast:
                        this.ShoutcastServer();
                        break;
                    case EncoderType.WindowsMediaEncoder:
                        this.MmsServer();
                        break;
                }
                Logger.LogMessage("MediaServer: {0} Exiting thread [{1}]", LogMessageType.Info,
                    name, Thread.CurrentThread.ManagedThreadId);
            }
            catch (Exception e)
            {
                Logger.LogMessage("MediaServer: {0} thread [{1}] Exception{2}", LogMessageType.Error,
                    name, Thread.CurrentThread.ManagedThreadId, e.GetExceptionMessage());
            }
        }
        #endregion
    }
}
