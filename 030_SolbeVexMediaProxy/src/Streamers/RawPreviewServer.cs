/*
 * Converts incoming media frames into StreamPackets and hands each packet to a PacketStreamer for
 * every connected client stream. The first frame that identifies a content type fixes it. FLV AAC
 * frames are wrapped in ADTS headers built from the AudioSpecificConfig stored by HeaderReceived,
 * so HeaderReceived must run before the first such frame. The clients list is guarded by syncRoot;
 * a streamer is added on ClientConnected and removed when it raises ClientDisconnected.
 */
namespace SolbeVex.MediaProxy.Streamers
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using SolbeVex.Common;
    using SolbeVex.Common.IO.Streams;
    using SolbeVex.Common.Logging;
    using SolbeVex.Common.Threading;
    using SolbeVex.MediaProxy.Buffers;
    using SolbeVex.MediaProxy.Format;
    using Logger = SolbeVex.Common.Logging.Logger;

    /// <summary>
    /// Streams packets in a given format to http clients
    /// </summary>
    public class RawPreviewServer
    {
        /// <summary>
        /// Streamers for connected clients; changed only under syncRoot.
        /// </summary>
        private readonly List<PacketStreamer> clients = new List<PacketStreamer>();
        private readonly object syncRoot = new object();

        /// <summary>
        /// Set by HeaderReceived and read by CreateFromFlvPacket to build ADTS headers for FLV AAC
        /// payloads.
        /// </summary>
        private AudioSpecificConfig audioSpecificConfig;
        /// <summary>
        /// Stays Unknown until SetContentType sees a recognized frame, and after that never
        /// changes.
        /// </summary>
        private ContentType contentType;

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
        /// Headers the received.
        /// </summary>
        /// <param name="audioheader">The header.</param>
        public void HeaderReceived(IAudioFrame audioheader)
        {
            // Only FLV AAC frames on stream 0 are used here; any other header is ignored and the
            // previous config is kept.
            var flvAudioFrame = audioheader as FlvAudioFrame;
            if (flvAudioFrame == null)
            {
                return;
            }

            if (flvAudioFrame.AudioFormat != AudioFormat.AAC)
            {
                return;
            }

            if (flvAudioFrame.StreamId != 0)
            {
                return;
            }

            // The payload is parsed into a new config, replacing any earlier one.
            this.audioSpecificConfig = new AudioSpecificConfig(flvAudioFrame.Payload);
        }

        /// <summary>
        /// Packets the arrived.
        /// </summary>
        /// <param name="mediaFrame">The media frame.</param>
        public void PacketArrived(IMediaFrame mediaFrame)
        {
            // Runs before conversion, so the type is set even by frames that produce no packet.
            this.SetContentType(mediaFrame);

            StreamPacket packet = null;

            if (mediaFrame is FlvAudioFrame)
            {
                // FLV frames are unwrapped, and MP3 and AAC frames are sent as their full frame
                // bytes; other frame types yield no packet and are dropped.
                packet = this.CreateFromFlvPacket(mediaFrame as FlvAudioFrame);
            }
            else
                if (mediaFrame is Mp3Frame || mediaFrame is AacFrame)
                {
                    packet = new StreamPacket(mediaFrame.Frame, mediaFrame.Duration, false, true);
                }

            if (packet == null)
            {
                return;
            }

            lock (this.syncRoot)
            {
                // The same packet goes to every client while syncRoot is held, so no client is
                // added or removed during the hand-off.
                Parallel.ForEach(this.clients, client =>
                {
                    client.PacketArrived(packet);
                });
            }
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        public void Stop()
        {
            lock (this.syncRoot)
            {
                Parallel.ForEach(this.clients, client =>
                {
                    client.Stop();
                });
            }
        }
        
        /// <summary>
        /// Clients the connected.
        /// </summary>
        /// <param name="stream">The stream.</param>
        public void ClientConnected(Stream stream)
        {
            this.Logger.LogMessage("PreviewServer: {0} - Client Connected", LogMessageType.INFO, this.Name);

            // The streamer receives the content type known at this moment; a client that connects
            // before any frame has set it gets Unknown.
            var packetStreamer = new PacketStreamer(stream, this.contentType)
                                     {
                                         Logger = this.Logger.GetLogger(), 
                                         Name = this.Name, 
                                         StopTimeout = this.StopTimeout
                                     };
            packetStreamer.ClientDisconnected += this.OnClientDisconnected;

            // The streamer starts before it is added to the list, so packets that arrive in
            // between do not reach it.
            packetStreamer.Start();
            lock (this.syncRoot)
            {
                this.clients.Add(packetStreamer);
            }
        }

        /// <summary>
        /// Sets the type of the media frame.
        /// </summary>
        /// <param name="mediaFrame">The media frame.</param>
        private void SetContentType(IMediaFrame mediaFrame)
        {
            if (this.contentType != ContentType.Unknown)
            {
                return;
            }


            // Bare MP3 frames map to AudioMpeg and bare AAC frames to AudioAACP. FLV frames map by
            // their audio format, and an FLV frame in any other format leaves the type Unknown so
            // a later frame can set it.
            if (mediaFrame is Mp3Frame)
            {
                this.contentType = ContentType.AudioMpeg;
            }
            else
                if (mediaFrame is AacFrame)
                {
                    this.contentType = ContentType.AudioAACP;
                }
                else
                    if (mediaFrame is FlvAudioFrame)
                    {
                        var flvAudioFrame = mediaFrame as FlvAudioFrame;

                        if (flvAudioFrame.AudioFormat == AudioFormat.MP3 || flvAudioFrame.AudioFormat == AudioFormat.MP3_8k)
                        {
                            this.contentType = ContentType.AudioMpeg;
                        }
                        else
                            if (flvAudioFrame.AudioFormat == AudioFormat.AAC)
                            {
                                this.contentType = ContentType.AudioAACP;
                            }
                    }
        }

        /// <summary>
        /// Creates from flv packet.
        /// </summary>
        /// <param name="flvAudioFrame">The flv audio frame.</param>
        /// <returns></returns>
        private StreamPacket CreateFromFlvPacket(FlvAudioFrame flvAudioFrame)
        {
            StreamPacket packet = null;

            // Only stream 0 is converted.
            if (flvAudioFrame.StreamId != 0)
            {
                return null;
            }

            if (flvAudioFrame.AudioFormat == AudioFormat.MP3 || flvAudioFrame.AudioFormat == AudioFormat.MP3_8k)
            {
                // MP3 payloads are sent unchanged.
                packet = new StreamPacket(flvAudioFrame.Payload, flvAudioFrame.Duration, false, true);
            }
            else
                if (flvAudioFrame.AudioFormat == AudioFormat.AAC)
                {
                    // An MPEG-4 ADTS header is built from the stored config and the payload
                    // length, then joined with the payload into an AacFrame whose bytes form the
                    // packet.
                    var adtsHeader = new AdtsHeader(MpegVersion.Mpeg4, 
                                                    this.audioSpecificConfig.ObjectType, 
                                                    this.audioSpecificConfig.SampleRate, 
                                                    this.audioSpecificConfig.Channels, 
                                                    flvAudioFrame.Payload.Length);
                    var aacFrame = new AacFrame(adtsHeader, 
                                                flvAudioFrame.Payload, 
                                                flvAudioFrame.PresentationTimestamp);

                    packet = new StreamPacket(aacFrame.Frame, aacFrame.Duration, false, true);
                }

            // Null for formats other than MP3, MP3_8k and AAC, and PacketArrived drops those
            // frames.
            return packet;
        }

        /// <summary>
        /// Called when clientr disconnected
        /// </summary>
        private void OnClientDisconnected(object sender, EventArgs e)
        {
            this.Logger.LogMessage("PreviewServer: {0} - Client Disconnected", LogMessageType.INFO, this.Name);
            lock (this.syncRoot)
            {
                // The sender is the streamer whose thread is ending. Unsubscribing it and removing
                // it under syncRoot keeps it out of later PacketArrived and Stop passes.
                var packetStreamer = (PacketStreamer)sender;
                packetStreamer.ClientDisconnected -= this.OnClientDisconnected;
                this.clients.Remove(packetStreamer);
            }
        }
    }
}
