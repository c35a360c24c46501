using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SolbeVex.Common;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Appender;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Component.Server.AddIn.AddInViews.V2000;
using SolbeVex.Component.Server.AddIn.AddInViews.V2000.Data;
using SolbeVex.MediaProxy.Config;
using Xunit;

namespace SolbeVex.MediaProxy.Tests
{
    /// <summary>
    /// The proxy as the Station Manager runs it: a MediaProxyController on a host view whose
    /// storage is a temp folder (config.xml with free loopback ports), whose services are a
    /// loopback web server (provisioning, ad lookup, now playing, profanity media) and whose
    /// provisioned relays are loopback relay listeners.
    /// </summary>
    public sealed class ProxyRun : IDisposable
    {
        /// <summary>
        /// A fresh folder per run, so config.xml and anything the controller stores there stay
        /// apart between tests.
        /// </summary>
        public readonly string Storage = Path.Combine(Path.GetTempPath(), "mptests-" + Guid.NewGuid().ToString("N"));
        public readonly Web Web = new Web();
        public readonly Host Host;
        public readonly Log Log = new Log();
        /// <summary>
        /// Each port is probed free once, when the run is built, and then written into config.xml.
        /// </summary>
        public readonly int StreamPort = FreePort(), HttpPort = FreePort(), RtmpPort = FreePort();
        /// <summary>
        /// Null until Start; Provision uses that to decide whether to start the controller or
        /// notify it.
        /// </summary>
        public MediaProxyController Controller;
        public readonly Guid EndpointId = Guid.NewGuid();

        /// <summary>
        /// The provisioning document the web server answers with (MediaProxyConfig).
        /// </summary>
        public volatile string Provisioning = "<MediaProxyConfig><ErrorCode>AccountDisabled</ErrorCode></MediaProxyConfig>";

        /// <summary>
        /// Writes config.xml with the ports, short stop and reconnection timeouts, and the Web
        /// server as the public HTTP host, plus any localConfig elements inside GlobalConfig. The
        /// controller is not created until Start or the first Provision.
        /// </summary>
        public ProxyRun(string localConfig = "")
        {
            Directory.CreateDirectory(Storage);
            File.WriteAllText(Path.Combine(Storage, "config.xml"),
                "<GlobalConfig><StopTimeout>1000</StopTimeout><ServiceTcpPort>" + StreamPort + "</ServiceTcpPort><ServiceHttpPort>" + HttpPort +
                "</ServiceHttpPort><RtmpTcpPort>" + RtmpPort + "</RtmpTcpPort><ActiveReconnectionTimeoutMs>100</ActiveReconnectionTimeoutMs>" +
                "<PassiveReconnectionTimeoutMs>300</PassiveReconnectionTimeoutMs><PublicHttpServers><Host>127.0.0.1:" + Web.Port +
                "</Host></PublicHttpServers>" + localConfig + "</GlobalConfig>");
            // Web answers each request on its own task, so Provisioning is read there while tests
            // may change it; this is why it is volatile. Until Provision runs, the answer is the
            // AccountDisabled document.
            Web.Routes["/api/mediaproxy"] = r => Provisioning;
            // Host builds its service endpoints on Web.Url, so a service named mediaproxy resolves
            // to the route above.
            Host = new Host(Storage, Web.Url);
            // The controller keeps its provisioning file in the application's folder; a copy left
            // by another run would be applied before the first download.
            File.Delete(Path.Combine(AssemblyHelper.GetBaseDirectory(), "MediaProxy.xml"));
        }

        /// <summary>
        /// Builds and starts the controller, with Log attached to its logger and Host as its server
        /// view.
        /// </summary>
        public void Start()
        {
            var logger = new InheritedContextLogger();
            logger.AddLogHandler(Log);
            Controller = new MediaProxyController { Logger = logger, ServerHostView = Host };
            Controller.EndpointIds.Add(EndpointId);
            Controller.Initialize();
            // Overrides the heartbeat interval in the loaded local config after Initialize and
            // before Start.
            LocalConfigManager.Instance.CurrentConfig.HeartbeatInterval = 200;
            Controller.Start();
        }

        /// <summary>
        /// Serves the stations and has the controller fetch them (starting it the first time).
        /// </summary>
        public void Provision(params string[] stations)
        {
            Provisioning = Config(stations);
            // The first call starts the controller. Later calls only raise StationsChanged on the
            // running one.
            if (Controller == null)
                Start();
            else
                Host.RaiseStationsChanged();
        }

        /// <summary>
        /// Wraps already-built Station strings in the Stations element of a MediaProxyConfig.
        /// </summary>
        public static string Config(params string[] stations)
        {
            return "<MediaProxyConfig><Stations>" + string.Concat(stations) + "</Stations></MediaProxyConfig>";
        }

        /// <summary>
        /// The station password is the lower-cased name plus -pass, so DEMO gets demo-pass, the
        /// same pair Host.Stations lists. extra is appended right after Enable="true", so it must
        /// begin with a space.
        /// </summary>
        public static string Station(string name, int id, string mounts, string extra = "")
        {
            return "<Station Name=\"" + name + "\" Password=\"" + name.ToLower() + "-pass\" id=\"" + id + "\" Enable=\"true\"" + extra + ">" + mounts + "</Station>";
        }

        public static string SourceAuthorization(string password)
        {
            return "Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("source:" + password));
        }

        /// <summary>
        /// Uses each Relay's bound port.
        /// </summary>
        public static string Mount(string name, int id, string format, string encoderType, string attributes, params Relay[] relays)
        {
            return Mount(name, id, format, encoderType, attributes, relays.Select(r => r.Port).ToArray());
        }

        public static string Mount(string name, int id, string format, string encoderType, string attributes, params int[] relayPorts)
        {
            // Unless attributes set their own Password, the mount's password is the lower-cased
            // name plus -secret, for example demo_aac-secret. Source and the tests rely on that
            // derived value.
            string password = attributes.Contains("Password=") ? "" : "Password=\"" + name.ToLower() + "-secret\" ";
            // SafetySec is always written as 5; tests that need another value replace that text.
            // Relays get id and order 1, 2 and so on, in the order given.
            return "<Mount Name=\"" + name + "\" id=\"" + id + "\" " + password + "Enable=\"true\" Online=\"true\" Format=\"" + format +
                   "\" EncoderType=\"" + encoderType + "\" SafetySec=\"5\" " + attributes + "><MediaRelays>" +
                   string.Concat(relayPorts.Select((port, i) => "<MediaRelay id=\"" + (i + 1) + "\" host=\"127.0.0.1\" port=\"" + port + "\" order=\"" + (i + 1) + "\" />")) +
                   "</MediaRelays></Mount>";
        }

        /// <summary>
        /// An Icecast source (as the Media Encoder connects) on the stream port, with the mount's password.
        /// </summary>
        public Source Source(string mount, string contentType)
        {
            // Connects on the stream port and sends an Icecast SOURCE request authorized with the
            // mount's derived password.
            TcpClient client = Connect(StreamPort);
            Send(client.GetStream(), "SOURCE /" + mount + " HTTP/1.1\r\nUser-Agent: ME[4.4.9.1]\r\nContent-Type: " + contentType + "\r\n" +
                                     SourceAuthorization(mount.ToLower() + "-secret") + "\r\n\r\n");
            // Any reply other than 200 OK fails the test here, before any frames are sent.
            Assert.Equal("HTTP/1.0 200 OK", ReadLine(client.GetStream()));
            // Every content type except audio/mpeg makes the Source send FLV AAC.
            return new Source(client, contentType != "audio/mpeg");
        }

        /// <summary>
        /// Posts a stwcue cue point (attributes given as "name=value") to the cue listener.
        /// </summary>
        public void Cue(string mount, string type, params string[] attributes)
        {
            // Each attribute is split at its first '=', so a value may itself contain '=';
            // "cue_title=Song 1" becomes name cue_title with value Song 1. The timestamp is the
            // current Unix time in milliseconds.
            new WebClient().UploadString("http://127.0.0.1:" + HttpPort + "/stwcue/metadata/",
                "<stwcue version=\"1\" xmlns=\"http://www.solbevex.com/metadata/stwcue-1.0\"><mount>" + mount + "</mount><cuepoint type=\"" + type +
                "\" timestamp=\"" + (ulong)UnixDateTime.Now.TotalMilliseconds + "\"><attributes>" +
                string.Concat(attributes.Select(a => a.Split(new[] { '=' }, 2)).Select(a => "<attribute name=\"" + a[0] + "\">" + a[1] + "</attribute>")) +
                "</attributes></cuepoint></stwcue>");
        }

        /// <summary>
        /// Polls until the controller has stations, one of them holds the mount, and that mount is
        /// running. The assignment inside the condition keeps the last mount found so it can be
        /// returned.
        /// </summary>
        public Core.MountPoint WaitForMount(string name)
        {
            Core.MountPoint mount = null;
            WaitFor(() => Controller.Stations.Count > 0 && (mount = Controller.Stations.FindMount(name)) != null && mount.IsRunning, "mount " + name);
            return mount;
        }

        /// <summary>
        /// Stops the controller first, then the web server, then removes the provisioning file and
        /// the temp folder. A folder still in use is left behind.
        /// </summary>
        public void Dispose()
        {
            if (Controller != null)
                Controller.Stop();
            Web.Dispose();
            File.Delete(Path.Combine(AssemblyHelper.GetBaseDirectory(), "MediaProxy.xml"));
            try
            {
                Directory.Delete(Storage, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Binds port 0 on loopback so the system picks a free port, then releases it at once.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// The condition is evaluated before the deadline check, so it always runs at least once.
        /// It polls every 50 ms and throws TimeoutException after the given seconds, 10 by default.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string what, int seconds = 10)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    throw new TimeoutException("Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Connects to a listener that the proxy starts from its own thread.
        /// </summary>
        public static TcpClient Connect(int port)
        {
            // Each attempt uses a new TcpClient because a failed one is closed. The 10-second
            // receive timeout keeps a later read from blocking forever.
            TcpClient client = null;
            WaitFor(() =>
            {
                client = new TcpClient();
                try
                {
                    client.Connect(IPAddress.Loopback, port);
                    client.ReceiveTimeout = 10000;
                    return true;
                }
                catch (SocketException)
                {
                    client.Close();
                    return false;
                }
            }, "port " + port);
            return client;
        }

        public static void Send(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Reads byte by byte up to '\n', dropping '\r' and treating each byte as one char. It
        /// returns an empty string both for a blank line and at end of stream, which is what ends
        /// the header-reading loops.
        /// </summary>
        public static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            for (int b; (b = stream.ReadByte()) >= 0 && b != '\n';)
                if (b != '\r')
                    line.Append((char)b);
            return line.ToString();
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than asked for; a zero read before count is
        /// reached means the stream ended.
        /// </summary>
        public static byte[] ReadBytes(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                    throw new EndOfStreamException();
            return buffer;
        }

        /// <summary>
        /// MPEG-1 layer III frames, 128 kbit/s at 44.1 kHz (417 bytes, 26 ms each).
        /// </summary>
        public static byte[] Mp3(int frames)
        {
            // Only the first three bytes are set and the rest stay zero. The same frame is copied
            // once per requested frame into the result.
            var frame = new byte[417];
            frame[0] = 0xFF; frame[1] = 0xFB; frame[2] = 0x90;
            return Enumerable.Range(0, frames).SelectMany(i => frame).ToArray();
        }
    }

    /// <summary>
    /// FLV as the Media Encoder sends it, and the tags of an FLV stream.
    /// </summary>
    public static class Flv
    {
        /// <summary>
        /// The 9-byte FLV header followed by the 4-byte zero size of the absent previous tag, so
        /// tags start at offset 13.
        /// </summary>
        public static readonly byte[] Header = { 0x46, 0x4C, 0x56, 0x01, 0x04, 0, 0, 0, 9, 0, 0, 0, 0 };

        /// <summary>
        /// Builds one FLV tag: the type, a 24-bit data size, the timestamp's low 24 bits then its
        /// high byte, a 3-byte stream id of 0, the data, and a 4-byte tag size (data + 11). A
        /// 22-byte payload becomes 37 bytes.
        /// </summary>
        public static byte[] Tag(byte type, uint timestamp, byte[] data)
        {
            int size = data.Length, tagSize = size + 11;
            return new byte[] { type, (byte)(size >> 16), (byte)(size >> 8), (byte)size, (byte)(timestamp >> 16), (byte)(timestamp >> 8), (byte)timestamp, (byte)(timestamp >> 24), 0, 0, 0 }
                .Concat(data).Concat(new[] { (byte)(tagSize >> 24), (byte)(tagSize >> 16), (byte)(tagSize >> 8), (byte)tagSize }).ToArray();
        }

        /// <summary>
        /// The AAC config (AAC LC, 44.1 kHz, stereo), then frames of 23 ms from the given one on.
        /// </summary>
        public static byte[] Aac(int first, int count)
        {
            // Frame i has timestamp i × 23 and carries 20 bytes of i after the two prefix bytes.
            // Aac(10, 10) gives frames 10 to 19 at 230 to 437 ms.
            var tags = Enumerable.Range(first, count).SelectMany(i => Tag(8, (uint)(i * 23), new byte[] { 0xAF, 0x01 }.Concat(Enumerable.Repeat((byte)i, 20)).ToArray()));
            // Only a call starting at 0 adds the FLV header and config tag, so a Source sends them
            // once.
            return (first == 0 ? Header.Concat(Tag(8, 0, new byte[] { 0xAF, 0x00, 0x12, 0x10 })) : new byte[0]).Concat(tags).ToArray();
        }

        /// <summary>
        /// The tags (type, timestamp, data) of an FLV stream, after its header.
        /// </summary>
        public static List<Tuple<byte, uint, byte[]>> Tags(byte[] flv)
        {
            var tags = new List<Tuple<byte, uint, byte[]>>();
            // Each tag takes 11 header bytes, its data, and 4 trailing size bytes. A tag not yet
            // fully received is left out, so a payload still being read parses without error.
            for (int offset = 13; offset + 15 <= flv.Length;)
            {
                // The data size is the 24-bit big-endian value after the type byte.
                int size = flv[offset + 1] << 16 | flv[offset + 2] << 8 | flv[offset + 3];
                if (offset + 15 + size > flv.Length)
                    break;
                // Reassembles the timestamp with byte 7 as its high byte, the reverse of what Tag
                // writes.
                uint timestamp = (uint)(flv[offset + 7] << 24 | flv[offset + 4] << 16 | flv[offset + 5] << 8 | flv[offset + 6]);
                tags.Add(Tuple.Create(flv[offset], timestamp, flv.Skip(offset + 11).Take(size).ToArray()));
                offset += 15 + size;
            }
            return tags;
        }

        /// <summary>
        /// The cue points (script tags other than onMetaData; cached ones have type 68) as
        /// "type name=value,...".
        /// </summary>
        public static string[] CuePoints(byte[] flv)
        {
            // Keeps script tags (18) and type 68, drops onMetaData, and prints each cue as its
            // name followed by its properties sorted by key, for example "track
            // cue_title=Song,track_artist_name=Artist".
            return Tags(flv).Where(t => t.Item1 == 18 || t.Item1 == 68).Select(t => new Format.ActionMessageFormat().GetValueTypes(t.Item3))
                .Where(v => (string)v[0] != "onMetaData")
                .Select(v => v[0] + " " + string.Join(",", ((Format.AssociativeArray)v[1]).Properties.OrderBy(p => p.Key).Select(p => p.Key + "=" + p.Value))).ToArray();
        }
    }

    /// <summary>
    /// A connected source sending MP3 frames or FLV AAC frames, ten at a time.
    /// </summary>
    public sealed class Source : IDisposable
    {
        private readonly TcpClient client;
        private readonly bool flv;
        /// <summary>
        /// Frames sent so far; this sets the first frame index for the next Flv.Aac call.
        /// </summary>
        private int sent;

        public Source(TcpClient client, bool flv)
        {
            this.client = client;
            this.flv = flv;
        }

        public NetworkStream Stream
        {
            get { return client.GetStream(); }
        }

        /// <summary>
        /// Sends frames until the condition holds.
        /// </summary>
        public void Until(Func<bool> condition, string what)
        {
            // Each poll writes ten more frames before checking, so the proxy keeps getting data
            // for up to 20 seconds while the test waits. In MP3 mode the same ten frames are sent
            // every time.
            ProxyRun.WaitFor(() =>
            {
                byte[] frames = flv ? Flv.Aac(sent, 10) : ProxyRun.Mp3(10);
                Stream.Write(frames, 0, frames.Length);
                sent += 10;
                return condition();
            }, what, 20);
        }

        public void Dispose()
        {
            client.Close();
        }
    }

    public static class Cues
    {
        /// <summary>
        /// Whether a cue point of Flv.CuePoints has the type and all the "name=value" pairs.
        /// </summary>
        public static bool Is(this string cue, string type, params string[] pairs)
        {
            // Splits off the type at the first space. Each pair must equal one whole
            // comma-separated entry, so a pair whose value contains a comma will not match.
            string[] parts = cue.Split(new[] { ' ' }, 2);
            return parts[0] == type && pairs.All(parts[1].Split(',').Contains);
        }
    }

    public class Host : ServerHostView
    {
        private readonly string storage;
        private readonly string services;
        public readonly Dictionary<string, string> Settings = new Dictionary<string, string>();
        /// <summary>
        /// Matches the DEMO station and password that ProxyRun.Station produces.
        /// </summary>
        public readonly List<StationInfo> Stations = new List<StationInfo> { new StationInfo("DEMO", "demo-pass") };

        public Host(string storage, string services)
        {
            this.storage = storage;
            this.services = services;
        }

        /// <summary>
        /// Starts with an empty handler, so raising the event needs no null check.
        /// </summary>
        public override event EventHandler<EventArgs> StationsChanged = delegate { };

        public override Guid HostId { get; } = Guid.NewGuid();

        public override string StorageDirectory
        {
            get { return storage; }
        }

        /// <summary>
        /// No add-in setting is ever supplied.
        /// </summary>
        public override string GetSetting(string addInName, string settingName)
        {
            return null;
        }

        public override void SaveSetting(string settingName, string value)
        {
            lock (Settings)
                Settings[settingName] = value;
        }

        public override IEnumerable<StationInfo> GetStations()
        {
            return Stations;
        }

        public override string GetServiceEndpoint(string serviceName)
        {
            // profanity-media maps to the distfiles/profanity/ folder; every other service maps to
            // api/ plus its name, so mediaproxy becomes /api/mediaproxy.
            return services + (serviceName == "profanity-media" ? "distfiles/profanity/" : "api/" + serviceName);
        }

        /// <summary>
        /// Makes the controller react as if the station list changed; Provision uses this after
        /// swapping the document.
        /// </summary>
        public void RaiseStationsChanged()
        {
            StationsChanged(this, EventArgs.Empty);
        }
    }

    public class Log : ILogHandler
    {
        /// <summary>
        /// Guarded by its own lock. Events hands out a copy, so callers can scan it while logging
        /// continues.
        /// </summary>
        private readonly List<LogEvent> events = new List<LogEvent>();

        public void HandleLogEvent(LogEvent e)
        {
            lock (events)
                events.Add(e);
        }

        public LogEvent[] Events
        {
            get { lock (events) return events.ToArray(); }
        }

        /// <summary>
        /// A substring search over the messages logged so far; events without a message are
        /// skipped.
        /// </summary>
        public bool Has(string text)
        {
            return Events.Any(e => e.Message != null && e.Message.Contains(text));
        }

        public void WaitFor(string text, int seconds = 10)
        {
            ProxyRun.WaitFor(() => Has(text), "log \"" + text + "\"", seconds);
        }
    }

    /// <summary>
    /// A loopback HTTP server answering from routes (path -> answer); it keeps every request.
    /// </summary>
    public sealed class Web : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly Dictionary<string, Func<HttpListenerRequest, string>> Routes = new Dictionary<string, Func<HttpListenerRequest, string>>();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Each entry is the path and query, plus a space and the body when there is one.
        /// </summary>
        public readonly List<string> Requests = new List<string>();
        public readonly int Port = ProxyRun.FreePort();

        public Web()
        {
            listener.Prefixes.Add(Url);
            listener.Start();
            // The accept loop runs on a background task and hands each request to its own task. It
            // ends when Close makes GetContext throw.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    Task.Run(() => Answer(context));
                }
            });
        }

        public string Url
        {
            get { return "http://127.0.0.1:" + Port + "/"; }
        }

        /// <summary>
        /// Matches by prefix, so Seen("/npe1") would also return "/npe10" requests.
        /// </summary>
        public string[] Seen(string path)
        {
            lock (Requests)
                return Requests.Where(r => r.StartsWith(path)).ToArray();
        }

        private void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            lock (Requests)
                Requests.Add(context.Request.Url.PathAndQuery + (body.Length > 0 ? " " + body : ""));
            Func<HttpListenerRequest, string> route;
            byte[] file;
            byte[] answer = null;
            // Routes win over Files. A path in neither gets 404 with an empty body.
            if (Routes.TryGetValue(path, out route))
                answer = Encoding.UTF8.GetBytes(route(context.Request));
            else if (Files.TryGetValue(path, out file))
                answer = file;
            else
                context.Response.StatusCode = 404;
            if (answer != null)
                context.Response.OutputStream.Write(answer, 0, answer.Length);
            // Close sends the response, with status 200 unless it was set above.
            context.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    /// <summary>
    /// A loopback media relay holding nothing yet: answers a SOURCE request the V1 way (the last
    /// packet id it holds, 0) or the V2 way (MR/2.0 200 OK with BufferStartID 0), over TLS when given
    /// a certificate, and keeps the requests and the packets (id, payload) it reads.
    /// </summary>
    public sealed class Relay : IDisposable
    {
        private readonly TcpListener listener;
        private readonly bool v2;
        private readonly X509Certificate2 certificate;
        private readonly List<TcpClient> clients = new List<TcpClient>();
        public readonly List<string> Requests = new List<string>();
        /// <summary>
        /// Every connection appends here, so after a reconnect the ids restart at 1 within the same
        /// list.
        /// </summary>
        private readonly List<KeyValuePair<uint, byte[]>> packets = new List<KeyValuePair<uint, byte[]>>();

        public Relay(bool v2, X509Certificate2 certificate = null, int port = 0)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.v2 = v2;
            this.certificate = certificate;
            listener.Start();
            // Accepts until Stop makes AcceptTcpClient throw. Each client is served on its own
            // task and kept for DropConnections.
            Task.Run(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        lock (clients)
                            clients.Add(client);
                        Task.Run(() => Serve(client));
                    }
                }
                catch (Exception)
                {
                }
            });
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// Counts the requests read, which is the number of connections that sent a complete
        /// request.
        /// </summary>
        public int Connections
        {
            get { lock (Requests) return Requests.Count; }
        }

        /// <summary>
        /// The packets read so far (id, payload).
        /// </summary>
        public List<KeyValuePair<uint, byte[]>> Packets
        {
            // Returns a copy, so callers can enumerate it while connections keep adding packets.
            get { lock (packets) return packets.ToList(); }
        }

        public byte[] Payload
        {
            // All payloads in arrival order across every connection, with no packet framing
            // between them.
            get { lock (packets) return packets.SelectMany(p => p.Value).ToArray(); }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                Stream stream = client.GetStream();
                if (certificate != null)
                {
                    var ssl = new SslStream(stream);
                    ssl.AuthenticateAsServer(certificate);
                    stream = ssl;
                }
                var request = new MemoryStream();
                // The request ends at a zero byte or at end of stream, and is stored without that
                // byte.
                for (int b; (b = stream.ReadByte()) > 0;)
                    request.WriteByte((byte)b);
                lock (Requests)
                    Requests.Add(Encoding.UTF8.GetString(request.ToArray()));
                // V1 gets only the last held id, 0; V2 gets a status line with BufferStartID 0.
                ProxyRun.Send(stream, v2 ? "MR/2.0 200 OK\r\nBufferStartID: 0\r\nMaxPacketSize: 65535\r\n\r\n" : "0\r\n");
                while (true)
                {
                    // V2: id, length (32 bits), duration, flags, big-endian; V1: id, length (16
                    // bits), duration, 0xBB, little-endian.
                    byte[] header = ProxyRun.ReadBytes(stream, v2 ? 13 : 11);
                    // V2 fields are read big-endian and V1 fields little-endian through
                    // BitConverter, following the layout described above.
                    uint id = v2 ? (uint)(header[0] << 24 | header[1] << 16 | header[2] << 8 | header[3]) : BitConverter.ToUInt32(header, 0);
                    int length = v2 ? header[4] << 24 | header[5] << 16 | header[6] << 8 | header[7] : BitConverter.ToUInt16(header, 4);
                    byte[] data = ProxyRun.ReadBytes(stream, length);
                    lock (packets)
                        packets.Add(new KeyValuePair<uint, byte[]>(id, data));
                    // Sends one byte back per packet before reading the next.
                    stream.WriteByte(1);
                }
            }
            catch (Exception)
            {
                // Any failure, including the proxy disconnecting, closes the client and ends this
                // connection; packets already read are kept.
                client.Close();
            }
        }

        /// <summary>
        /// Closes every accepted connection so the proxy sees the relay drop, while the listener
        /// stays open for reconnects.
        /// </summary>
        public void DropConnections()
        {
            lock (clients)
            {
                clients.ForEach(c => c.Close());
                clients.Clear();
            }
        }

        /// <summary>
        /// Stops accepting before closing the open connections.
        /// </summary>
        public void Dispose()
        {
            listener.Stop();
            DropConnections();
        }
    }
}
