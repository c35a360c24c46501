// Stand-in for Windows' Net.Tcp Port Sharing service (SMSvcHost), which lets several WCF hosts
// listen on one net.tcp port, each under its own path; Mono ignores PortSharingEnabled. Here each
// shared endpoint listens on a private loopback port and registers "public port + path prefix ->
// private port" in files under <temp>/NetTcpPortSharing/<process id>-<public port>/, so the
// AppDomains of one process see each other's registrations. The first domain that registers binds
// the public port and lets it go when the registrations are all gone or the domain unloads; the
// next registration binds it again. A port held by another process fails the registration, as
// Mono's own listener would. For each connection it reads the net.tcp preamble up to the Via
// record, connects to the private port of the longest matching path prefix, replays the bytes read
// and pipes both ways until a side closes. A Via that matches no registration closes the connection.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Text;
using System.Threading;

namespace NetTcpPortSharing
{
    public static class PortSharing
    {
        private const int SOL_SOCKET = 1, SO_REUSEADDR = 2; // Linux

        private static readonly Dictionary<int, TcpListener> listeners = new Dictionary<int, TcpListener>();

        private static readonly List<string> registrations = new List<string>();

        [DllImport("libc")]
        private static extern int setsockopt(IntPtr socket, int level, int name, ref int value, int length);

        static PortSharing()
        {
            AppDomain.CurrentDomain.DomainUnload += (s, e) =>
            {
                lock (listeners)
                {
                    // The registrations of hosts this domain never closed go with it.
                    foreach (string registration in registrations)
                        File.Delete(registration);
                    foreach (int port in listeners.Keys.ToList())
                        Stop(port);
                }
            };
        }

        private static string Folder(int publicPort)
        {
            return Path.Combine(Path.GetTempPath(), "NetTcpPortSharing", Process.GetCurrentProcess().Id + "-" + publicPort);
        }

        /// <summary>
        /// Registers the address' port and path and returns the private loopback address to listen on.
        /// </summary>
        public static Uri Register(Uri address)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int privatePort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string folder = Folder(address.Port);
            string registration = Path.Combine(folder, privatePort.ToString());
            Directory.CreateDirectory(folder);
            File.WriteAllText(registration, address.AbsolutePath);
            lock (listeners)
            {
                registrations.Add(registration);
                if (!listeners.ContainsKey(address.Port))
                {
                    var listener = new TcpListener(IPAddress.Any, address.Port);
                    // Bindable again over connections closed a moment ago. Not ReuseAddress: Mono adds
                    // SO_REUSEPORT to it, and other processes could then bind the port as well.
                    int on = 1;
                    setsockopt(listener.Server.Handle, SOL_SOCKET, SO_REUSEADDR, ref on, sizeof(int));
                    try
                    {
                        listener.Start();
                        listeners.Add(address.Port, listener);
                        File.WriteAllText(folder + ".listening", "");
                        new Thread(() => Accept(listener, folder)) { IsBackground = true }.Start();
                    }
                    catch (SocketException e)
                    {
                        // Fine if another domain of this process listens there; not so another process.
                        if (!File.Exists(folder + ".listening"))
                        {
                            File.Delete(registration);
                            registrations.Remove(registration);
                            throw new AddressAlreadyInUseException(e.Message, e);
                        }
                    }
                }
            }
            return new UriBuilder(address) { Host = "127.0.0.1", Port = privatePort }.Uri;
        }

        /// <summary>
        /// Removes the registration of a private address that Register returned.
        /// </summary>
        public static void Unregister(Uri address, Uri listenUri)
        {
            string folder = Folder(address.Port);
            string registration = Path.Combine(folder, listenUri.Port.ToString());
            File.Delete(registration);
            lock (listeners)
            {
                registrations.Remove(registration);
                if (listeners.ContainsKey(address.Port) && !Directory.EnumerateFiles(folder).Any())
                    Stop(address.Port);
            }
        }

        private static void Stop(int publicPort)
        {
            listeners[publicPort].Stop();
            listeners.Remove(publicPort);
            File.Delete(Folder(publicPort) + ".listening");
        }

        private static void Accept(TcpListener from, string folder)
        {
            try
            {
                while (true)
                {
                    TcpClient client = from.AcceptTcpClient();
                    new Thread(() => Route(client, folder)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // Stopped.
            }
        }

        private static void Route(TcpClient client, string folder)
        {
            var target = new TcpClient();
            try
            {
                NetworkStream stream = client.GetStream();
                var read = new MemoryStream();
                Func<int> next = () =>
                {
                    int b = stream.ReadByte();
                    if (b < 0)
                        throw new EndOfStreamException();
                    read.WriteByte((byte)b);
                    return b;
                };
                // Version record 0x00 major minor, mode record 0x01 mode, via record 0x02 length bytes.
                if (next() != 0x00 || next() != 1 || next() != 0 || next() != 0x01)
                    throw new InvalidDataException();
                next();
                if (next() != 0x02)
                    throw new InvalidDataException();
                int length = 0;
                for (int shift = 0, b = 0x80; (b & 0x80) != 0; shift += 7)
                    length |= ((b = next()) & 0x7F) << shift;
                var via = new byte[length];
                for (int i = 0; i < length; i++)
                    via[i] = (byte)next();
                string path = new Uri(Encoding.UTF8.GetString(via)).AbsolutePath;

                int privatePort = 0, matched = 0;
                foreach (string file in Directory.GetFiles(folder))
                {
                    string prefix;
                    try { prefix = File.ReadAllText(file); }
                    catch (IOException) { continue; }
                    if (prefix.Length > matched && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        matched = prefix.Length;
                        privatePort = int.Parse(Path.GetFileName(file));
                    }
                }
                if (privatePort == 0)
                    throw new InvalidDataException();

                target.Connect(IPAddress.Loopback, privatePort);
                NetworkStream targetStream = target.GetStream();
                targetStream.Write(read.GetBuffer(), 0, (int)read.Length);
                // One thread each way (none from the pool); when a side closes, both are closed.
                Action<Stream, Stream> pipe = (from, to) =>
                {
                    try { from.CopyTo(to); }
                    catch (Exception) { }
                    client.Close();
                    target.Close();
                };
                new Thread(() => pipe(targetStream, stream)) { IsBackground = true }.Start();
                pipe(stream, targetStream);
            }
            catch (Exception)
            {
                // A broken preamble, an unknown via or a side gone: the connection is closed.
            }
            finally
            {
                client.Close();
                target.Close();
            }
        }
    }
}
