/*
 * Speaks version 1 of the relay protocol. Connect sends a text request with Basic credentials and
 * reads one line holding the ID the relay already has. SendPacket then writes V1 packets whose IDs
 * must continue from that ID one by one. The first packet sent also starts the async read loop
 * that feeds the inherited watchdog.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading;

using SolbeVex.MediaProxy.Buffers;

namespace SolbeVex.MediaProxy.Format
{
    /// <summary>
    /// Class to handle the establishment of the connection with MediaRelay.
    /// </summary>
    public class MediaRelayV1Transport : MediaRelayTransport
    {
        public MediaRelayV1Transport(string host, int port, EncryptionParams encryptionParams)
            : base(host, port, encryptionParams)
        {
        }

        /// <summary>
        /// Send BufRelay/MediaProxy EMD
        /// </summary>
        /// <param name="mountName"></param>
        /// <param name="mountPassword"></param>
        /// <param name="contentType"></param>
        /// <param name="firstID"></param>
        /// <param name="lastID"></param>
        /// <param name="userAgent"></param>
        /// <returns></returns>
        public override ConnectionResult Connect(string mountName, string mountPassword, string contentType, uint firstID, uint lastID, string userAgent)
        {
            string eol = "\r\n";
            // The header block ends with a blank line followed by a NUL character. The password is
            // sent as Base64 of "source:" plus the password.
            string metadata =
                string.Format("SOURCE /{0} HTTP/1.1{1}", mountName, eol) +
                string.Format("bufferFirstID: {0}{1}", firstID, eol) +
                string.Format("bufferLastID: {0}{1}", lastID, eol) +
                string.Format("User-Agent: {0}{1}", userAgent, eol) +
                string.Format("Content-Type: {0}{1}", contentType, eol) +
                string.Format("Authorization: Basic {0}{1}{2}\x0", Convert.ToBase64String(Encoding.UTF8.GetBytes("source:" + mountPassword)), eol, eol);

            bufferedStream.Write(Encoding.UTF8.GetBytes(metadata));

            // Arms the watchdog before the blocking read, so when AckTimeout is set, a relay that
            // never answers gets the connection closed.
            BumpWatchdog();
            string connectionResponse = bufferedStream.ReadLine();

            if (connectionResponse == String.Empty)
            {
                return GetEmptyResponseStatus();
            }

            long cnResponse;
            // The reply is parsed as a signed 64-bit number so that negative values and the full
            // unsigned 32-bit range both fit. For example, "1200" connects with CurrentPacketID
            // 1200, "-1" reports another proxy, and "abc" or 4294967296 fails.
            if (!Int64.TryParse(connectionResponse, NumberStyles.Any, CultureInfo.InvariantCulture, out cnResponse) ||
                cnResponse > UInt32.MaxValue)
            {
                return GetInvalidBufferStartIdStatus(connectionResponse);
            }

            if (cnResponse < 0)
            {
                return GetOtherMediaProxyConnectedStatus(connectionResponse);
            }

            CurrentPacketID = (uint)cnResponse;
            return GetConnectedStatus();
        }

        /// <summary>
        /// Create a new MediaRelayV1Packet to write it out on the stream as a byte array
        /// </summary>
        /// <param name="streamPacket"></param>
        /// <param name="packetID"></param>
        public override void SendPacket(StreamPacket streamPacket, uint packetID)
        {
            // The counter is advanced before the check, so after a mismatch it stays advanced. If
            // Connect returned 1200, the next call must pass 1201.
            if (++CurrentPacketID != packetID)
            {
                throw new ArgumentException(string.Format("Non-sequential packet ID - CurrentPacketID: {0}, NewPacketID: {1}", CurrentPacketID, packetID));
            }

            MediaRelayV1Packet packet = new MediaRelayV1Packet(streamPacket, packetID);
            byte[] bytePacket = packet.Bytes;
            bufferedStream.Write(bytePacket);
            Interlocked.Increment(ref packetsSent);
            Interlocked.Add(ref bytesSent, bytePacket.Length);

            // Initiate asynchronous read (after sending FirstPacket)
            bufferedStream.InitiateReadAsync();
        }
    }
}
