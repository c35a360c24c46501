/*
 * Speaks the MR/2.0 source protocol over the inherited buffered stream. Connect sends a SOURCE
 * request with the buffer ID range and Basic credentials, checks the status line, takes the
 * starting packet ID from the response headers and may take a maximum packet size. SendPacket then
 * requires each packet ID to follow the last one exactly and updates the shared sent counters.
 */
using System;
using System.Text;

using SolbeVex.Common.Collections;
using SolbeVex.Common.IO;
using SolbeVex.Common.IO.Streams;
using SolbeVex.MediaProxy.Buffers;

namespace SolbeVex.MediaProxy.Format
{
   public class MediaRelayV2Transport : MediaRelayTransport
   {
      public MediaRelayV2Transport(string host, int port, EncryptionParams encryptionParams) : base(host, port, encryptionParams) { }

      public override ConnectionResult Connect(string mountName, string mountPassword, string contentType,
         uint firstID, uint lastID, string userAgent)
      {
         // Each header line ends in CRLF, a blank line ends the block, and a single NUL character
         // follows it.
         string newLine = "\r\n";

         // Create HTTP request
         string request =
            string.Format("SOURCE /{0} MR/2.0{1}", mountName, newLine) +
            string.Format("BufferFirstID: {0}{1}", firstID, newLine) +
            string.Format("BufferLastID: {0}{1}", lastID, newLine) +
            string.Format("User-Agent: {0}{1}", userAgent, newLine) +
            string.Format("Content-Type: {0}{1}", contentType, newLine) +
            string.Format("Authorization: Basic {0}{1}{2}{3}", Convert.ToBase64String(Encoding.UTF8.GetBytes("source:" + mountPassword)), newLine, newLine, '\0');

         bufferedStream.Write(Encoding.UTF8.GetBytes(request));
         BumpWatchdog();

         // Read HTTP response status
         string response = bufferedStream.ReadLine();
         // A status line other than exactly "MR/2.0 200 OK" fails; a 403 is reported as another
         // media proxy being connected, and anything else as unrecognized.
         if (response == string.Empty)
            return GetEmptyResponseStatus();
         if (response != "MR/2.0 200 OK")
         {
            if (!response.StartsWith("MR/2.0 403"))
               return GetUnrecognizedResponseStatus(response);

            return GetOtherMediaProxyConnectedStatus(response);
         }

         // Read HTTP response headers
         KeyValueQueue<string> responseHeaders = BufferedNetworkStream.GetHeaderMap(bufferedStream.ReadToEmpty());

         // Get the the start buffer id, fail if the header is missing or the value is invalid
         string bufferStartId = responseHeaders["bufferstartid"];
         // The starting ID must parse as an unsigned 32-bit number; the next packet sent must then
         // carry that ID plus one.
         if (SolbeVex.Common.Utilities.IsUInt32(bufferStartId))
         {
            UInt32 id = Convert.ToUInt32(bufferStartId);
            CurrentPacketID = id;
         }
         else
            return GetInvalidBufferStartIdStatus(response);

         // A zero MaxPacketLength returns without reading maxpacketsize; otherwise a valid value
         // replaces it, and a missing or invalid one leaves it as it was.
         if (MaxPacketLength == 0)
            return GetConnectedStatus();

         string maxPacketSize = responseHeaders["maxpacketsize"];
         if (SolbeVex.Common.Utilities.IsUInt32(maxPacketSize))
            MaxPacketLength = Convert.ToUInt32(maxPacketSize);

         return GetConnectedStatus();
      }

      public override void SendPacket(StreamPacket streamPacket, uint packetID)
      {
         // The counter is advanced before the check, so it stays advanced when a mismatched ID
         // throws. For example, after ID 41 only packet ID 42 is accepted.
         UInt32 newPacketId = ++CurrentPacketID;
         if (newPacketId != packetID)
            throw new ArgumentException("Non-sequential packet ID - CurrentPacketID: " + CurrentPacketID + ", NewPacketID: " + packetID);

         // Create a packet to send out
         MediaRelayV2Packet packet = new MediaRelayV2Packet(streamPacket, packetID);
         byte[] packetBytes = packet.Bytes;
         bufferedStream.Write(packetBytes);
         // Interlocked makes these updates atomic for readers on other threads.
         System.Threading.Interlocked.Increment(ref packetsSent);
         System.Threading.Interlocked.Add(ref bytesSent, packetBytes.Length);
         bufferedStream.InitiateReadAsync();

         BumpWatchdog();
      }
   }
}
