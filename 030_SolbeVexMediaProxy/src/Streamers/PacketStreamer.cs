namespace SolbeVex.MediaProxy.Streamers
{
    using System;
    using System.IO;
    using System.Text;
    using System.Threading;

    using SolbeVex.Common;
    using SolbeVex.Common.IO.Streams;
    using SolbeVex.Common.Logging;
    using SolbeVex.MediaProxy.Buffers;
    using SolbeVex.MediaProxy.Format;
    using Logger = SolbeVex.Common.Logging.Logger;

    /// <summary>
    /// Writes to a stream given packets
    /// </summary>
    public class PacketStreamer
    {
        /// <summary>
        /// The sync root
        /// </summary>
        private readonly object SyncRoot = new object();

        /// <summary>
        /// The content type
        /// </summary>
        private readonly ContentType contentType;

        /// <summary>
        /// The input stream that holds packets
        /// </summary>
        private readonly FifoStream inputStream;

        /// <summary>
        /// The output stream to dispatch packets
        /// </summary>
        private readonly Stream outputStream;

        /// <summary>
        /// The is running
        /// </summary>
        private bool isRunning;

        /// <summary>
        /// The packet streamer thread
        /// </summary>
        private Thread packetStreamerThread;

        /// <summary>
        /// Occurs when [client disconnected].
        /// </summary>
        public event EventHandler ClientDisconnected = delegate { };

        /// <summary>
        /// Gets or sets the logger.
        /// </summary>
        /// <value>
        /// The logger.
        /// </value>
        public Logger.ILogger Logger { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the stop timeout.
        /// </summary>
        /// <value>
        /// The stop timeout.
        /// </value>
        public TimeSpan StopTimeout { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PacketStreamer"/> class.
        /// </summary>
        /// <param name="outputStream">The output stream.</param>
        /// <param name="contentType">Type of the content.</param>
        public PacketStreamer(Stream outputStream, ContentType contentType)
        {
            this.outputStream = outputStream;
            this.contentType = contentType;
            this.inputStream = new FifoStream();
        }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public void Start()
        {
            // The lock makes repeated Start calls create at most one thread.
            lock (this.SyncRoot)
            {
                if (this.isRunning)
                {
                    return;
                }

                this.isRunning = true;
                // A background thread lets the process exit even if a client write blocks.
                this.packetStreamerThread = new Thread(this.PacketStreamerThread);
                this.packetStreamerThread.IsBackground = true;
                this.packetStreamerThread.Name = this.Name + " Packet Streamer";
                this.packetStreamerThread.Start();
            }
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        public void Stop()
        {
            lock (this.SyncRoot)
            {
                if (!this.isRunning)
                {
                    return;
                }

                // Clearing the flag first lets the loop exit within one read timeout, which is
                // usually well inside StopTimeout.
                this.isRunning = false;

                if (this.packetStreamerThread == null)
                {
                    return;
                }

                // If the thread does not end in time it is aborted and given one more StopTimeout;
                // the total wait can reach twice StopTimeout.
                if (!this.packetStreamerThread.Join(this.StopTimeout))
                {
                    this.packetStreamerThread.Abort();
                    this.packetStreamerThread.Join(this.StopTimeout);
                }

                this.packetStreamerThread = null;
            }
        }

        /// <summary>
        /// Packets the arrived.
        /// </summary>
        /// <param name="packet">The packet.</param>
        public void PacketArrived(StreamPacket packet)
        {
            // Data is queued only; the streamer thread writes it to the client, so a slow client
            // does not block the caller.
            this.inputStream.Write(packet.Data, 0, packet.Data.Length);
        }

        /// <summary>
        /// Sends the header.
        /// </summary>
        private void SendHeader()
        {
            var strContentType = Utilities.ToString(this.contentType);

            // The status line and headers are written by hand because the output stream is a raw
            // connection, not an HTTP response object.
            var response = "HTTP/1.0 200 OK" + Environment.NewLine +
                           "Expires: Thu, 01 Dec 2003 16:00:00 GMT" + Environment.NewLine +
                           "Cache-Control: no-store, no-cache, must-revalidate" + Environment.NewLine +
                           "Pragma: no-cache" + Environment.NewLine +
                           "Content-Type: " + strContentType + Environment.NewLine +
                           "Server: ALREDOR Media Proxy 4.4.12.1" + Environment.NewLine +
                           Environment.NewLine;

            var buffer = Encoding.ASCII.GetBytes(response);

            this.outputStream.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Packets the streamer thread.
        /// </summary>
        private void PacketStreamerThread()
        {
            try
            {
                this.SendHeader();

                // Output goes out only in full 1400-byte blocks, so up to 1399 bytes can wait
                // until more data arrives.
                var data = new byte[1400];
                var index = 0;

                // The 200 ms read timeout makes the loop recheck isRunning about five times a
                // second.
                this.inputStream.ReadTimeout = 200;
                
                while (this.isRunning)
                {
                    if (index == data.Length)
                    {
                        this.outputStream.Write(data, 0, data.Length);
                        index = 0;
                    }

                    // Reads fill only the rest of the block, so index never goes past data.Length.
                    index += this.inputStream.Read(data, index, data.Length - index);
                }
            }
            catch (Exception genericException)
            {
                this.Logger.LogMessage("{0} - Packet Streamer Thread Exception: {1}", LogMessageType.EXCEPTION, genericException, this.Name, Utilities.GetExceptionMessage(genericException));
            }
            finally
            {
                // The event fires on every exit path, including write errors from a gone client,
                // so the owner always drops this streamer.
                this.ClientDisconnected(this, EventArgs.Empty);
                this.isRunning = false;

                if (this.outputStream != null)
                {
                    // Closing the client stream here means the owner never has to close it.
                    this.outputStream.Close();
                }
            }
        }
    }
}
