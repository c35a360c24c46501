// Stand-in for the outside media relay servers that the Media Proxy (030) relays each mount to,
// which can't be had here. It listens on 127.0.0.1 on every port that a <MediaRelay/> of the
// provisioning stand-in's stations.xml names and takes sources in both framings of 030's
// transports: V1 ("SOURCE /<mount> HTTP/1.1") and V2 ("SOURCE /<mount> MR/2.0"). A source needs its
// mount's password from stations.xml, and a mount takes one source at a time. An accepted source is
// told the last packet id held for its mount (kept in memory, so a reconnecting proxy resumes after
// it); each packet is acknowledged with "<id>\r\n" and its payload appended and flushed to
// <received>/<mount>-<n>.<ext> (n counts the mount's connections from 1, ext follows the
// Content-Type). No TLS: the mrpv1tls/mrpv2tls transport types are not served (stations.xml uses
// mrpv2). Runs until killed.
//
//   mono MediaRelay.exe [--data FILE] [--received DIR]
//
// FILE defaults to <exe dir>/ProvisioningServer/stations.xml, DIR to <exe dir>/MediaRelay/received.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace MediaRelay
{
    internal static class Program
    {
        // Per mount (its stations.xml name), guarded by sync: the last packet id held, the
        // connections so far, and whether a source is connected.
        private static readonly Dictionary<string, uint> lastIds = new Dictionary<string, uint>();
        private static readonly Dictionary<string, int> connectionCounts = new Dictionary<string, int>();
        private static readonly HashSet<string> liveMounts = new HashSet<string>();
        private static readonly object sync = new object();

        private static string dataFile;
        private static string receivedDir;

        private static void Main(string[] args)
        {
            dataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProvisioningServer", "stations.xml");
            receivedDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MediaRelay", "received");
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--data": dataFile = args[++i]; break;
                    case "--received": receivedDir = args[++i]; break;
                    default: throw new ArgumentException("Unknown argument " + args[i]);
                }
            }
            Directory.CreateDirectory(receivedDir);

            foreach (int port in XElement.Load(dataFile).Descendants("MediaRelay").Select(r => (int)r.Attribute("port")).Distinct())
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                Console.WriteLine("Listening on 127.0.0.1:{0}", port);
                new Thread(() => Accept(listener)) {IsBackground = true}.Start();
            }
            Thread.Sleep(Timeout.Infinite);
        }

        private static void Accept(TcpListener listener)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) {IsBackground = true}.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Receive(client.GetStream());
                }
                catch (Exception e)
                {
                    Console.WriteLine("Connection from {0} ended: {1}", client.Client.RemoteEndPoint, e.Message);
                }
            }
        }

        private static void Receive(NetworkStream stream)
        {
            string[] request = ReadRequest(stream).Split(new[] {"\r\n"}, StringSplitOptions.None);
            string[] requestLine = request[0].Split(' ');
            string requested = requestLine[1].TrimStart('/');
            bool v2 = requestLine[2] == "MR/2.0";
            string version = v2 ? "V2" : "V1";
            string contentType = Header(request, "Content-Type");
            XElement mountElement = XElement.Load(dataFile).Descendants("mount")
                .FirstOrDefault(m => string.Equals((string)m.Attribute("name"), requested, StringComparison.OrdinalIgnoreCase));
            if (mountElement == null || Password(Header(request, "Authorization")) != (string)mountElement.Attribute("password"))
            {
                Console.WriteLine("{0} ({1}) refused: unknown mount or wrong password", requested, version);
                if (v2)
                {
                    Send(stream, "MR/2.0 401 Unauthorized\r\n\r\n");
                }
                return;
            }

            string mount = (string)mountElement.Attribute("name");
            uint lastId;
            int count;
            lock (sync)
            {
                if (!liveMounts.Add(mount))
                {
                    Console.WriteLine("{0} ({1}) refused: another source is connected", mount, version);
                    Send(stream, v2 ? "MR/2.0 403 Forbidden\r\n\r\n" : "-1\r\n");
                    return;
                }
                lastIds.TryGetValue(mount, out lastId);
                connectionCounts.TryGetValue(mount, out count);
                connectionCounts[mount] = ++count;
            }

            long packets = 0, bytes = 0;
            try
            {
                string path = Path.Combine(receivedDir, string.Format("{0}-{1}.{2}", mount, count, Extension(contentType)));
                using (var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    Send(stream, v2 ? string.Format("MR/2.0 200 OK\r\nBufferStartID: {0}\r\nMaxPacketSize: 65535\r\n\r\n", lastId) : lastId + "\r\n");
                    Console.WriteLine("{0} connected ({1}, {2}), start id {3}, writing {4}", mount, version, contentType, lastId, path);
                    // V1 header (little-endian, like BitConverter here): id, 16-bit length, duration,
                    // 0xBB; V2 header (big-endian): id, 32-bit length, duration, flags.
                    byte[] header, data;
                    while ((header = ReadExactly(stream, v2 ? 13 : 11)) != null)
                    {
                        uint id = v2 ? (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(header, 0)) : BitConverter.ToUInt32(header, 0);
                        uint length = v2 ? (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(header, 4)) : BitConverter.ToUInt16(header, 4);
                        if (length > ushort.MaxValue || (!v2 && header[10] != 0xBB))
                        {
                            throw new InvalidDataException("Bad packet header after packet " + lastId);
                        }
                        if ((data = ReadExactly(stream, (int)length)) == null)
                        {
                            break;
                        }
                        file.Write(data, 0, data.Length);
                        file.Flush();
                        lock (sync)
                        {
                            lastIds[mount] = lastId = id;
                        }
                        packets++;
                        bytes += data.Length;
                        Send(stream, id + "\r\n");
                    }
                }
            }
            finally
            {
                lock (sync)
                {
                    liveMounts.Remove(mount);
                }
                Console.WriteLine("{0} disconnected after {1} packets, {2} bytes", mount, packets, bytes);
            }
        }

        // Reads byte by byte up to and including the blank line and zero byte that end both
        // transports' requests, so that no packet byte is taken with it; returns the text before.
        private static string ReadRequest(NetworkStream stream)
        {
            var request = new StringBuilder();
            while (true)
            {
                int b = stream.ReadByte();
                if (b < 0 || request.Length > 16384)
                {
                    throw new InvalidDataException("No complete request");
                }
                // Only the zero byte can end the request, so the text is looked at only then.
                if (b == 0 && request.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
                {
                    return request.ToString(0, request.Length - 4);
                }
                request.Append((char)b);
            }
        }

        private static string Header(string[] request, string name)
        {
            return request.Skip(1).Select(l => l.Split(new[] {':'}, 2))
                .Where(p => p.Length == 2 && p[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                .Select(p => p[1].Trim()).FirstOrDefault();
        }

        // The password of "Basic base64(source:password)"; null for anything else.
        private static string Password(string authorization)
        {
            try
            {
                string[] parts = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring("Basic ".Length))).Split(new[] {':'}, 2);
                return authorization.StartsWith("Basic ") && parts[0] == "source" ? parts[1] : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string Extension(string contentType)
        {
            string type = (contentType ?? string.Empty).ToLowerInvariant();
            if (type.Contains("flv")) return "flv";
            if (type == "audio/mpeg") return "mp3";
            if (type == "audio/aac" || type == "audio/aacp") return "aac";
            return "bin";
        }

        // Exactly count bytes, or null when the source closes the connection first.
        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            var buffer = new byte[count];
            for (int offset = 0, read; offset < count; offset += read)
            {
                if ((read = stream.Read(buffer, offset, count - offset)) == 0)
                {
                    return null;
                }
            }
            return buffer;
        }

        private static void Send(NetworkStream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
