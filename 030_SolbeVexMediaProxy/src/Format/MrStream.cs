/*
 * Wraps a TCP connection, optionally under TLS, with two ways of reading. Blocking line and header
 * reads collect bytes in an AutoBuffer until a CRLF or blank-line ending. A background loop only
 * counts incoming bytes and reports each count through AsyncRead. Connect must be called before
 * any read or write. Bytes consumed by the background loop never reach the line buffer, so line
 * reads belong before InitiateReadAsync, as in the relay handshake.
 */
using System;
using System.IO;
using System.Text;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;

using SolbeVex.Common.Collections;

namespace SolbeVex.MediaProxy.Format
{
    public class MrStream : IDisposable
    {
        private readonly Encoding enc = Encoding.UTF8;
        private const byte R = 13; //'\r'
        private const byte N = 10; //'\n'

        private readonly string host;
        private readonly int port;
        private readonly EncryptionParams encryptionParams;
        private readonly int readTimeout;
        private readonly int writeTimeout;
        private readonly IAutoBuffer readBuffer;
        private bool readingAsync;

        private Stream stream;
        private TcpClient tcpClient;

        /// <summary>
        /// Both timeouts default to infinite and are applied to the socket in Connect.
        /// </summary>
        public MrStream(string host, int port, EncryptionParams encryptionParams, int writeTimeout = Timeout.Infinite, int readTimeout = Timeout.Infinite)
        {
            this.host = host;
            this.port = port;
            this.encryptionParams = encryptionParams;
            this.readTimeout = readTimeout;
            this.writeTimeout = writeTimeout;
            readBuffer = new AutoBuffer(READ_INITIAL_SIZE, READ_INITIAL_SIZE);
        }

        public void Connect()
        {
            tcpClient = new TcpClient(host, port);
            NetworkStream ns = tcpClient.GetStream();

            ns.ReadTimeout = readTimeout;
            ns.WriteTimeout = writeTimeout;

            switch (encryptionParams)
            {
                case EncryptionParams.None:
                    stream = ns;
                    break;
                case EncryptionParams.Enabled:
                    // TLS authenticates the server against the host name given for the connection.
                    SslStream sslStream = new SslStream(ns, false);
                    sslStream.AuthenticateAsClient(host);
                    stream = sslStream;
                    break;
            }
        }

        public void Write(byte[] buffer)
        {
            stream.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Reads up to the blank line and keeps each line that has a colon as a trimmed,
        /// lower-cased key and a trimmed value. Lines are split at the first colon, so "X-Time:
        /// 10:30" gives key x-time and value 10:30. Lines without a colon, such as a status line,
        /// are skipped.
        /// </summary>
        public KeyValueQueue<string> GetHeaderMap()
        {
            string response = ReadToEmpty();
            KeyValueQueue<string> headerMap = new KeyValueQueue<string>();

            StringReader reader = new StringReader(response);
            string currentLine = reader.ReadLine();
            while (currentLine != null)
            {
                string[] keyVal = currentLine.Split(new char[] { ':' }, 2);
                if (keyVal.Length == 2)
                {
                    headerMap.Add(keyVal[0].Trim().ToLower(), keyVal[1].Trim());
                }
                currentLine = reader.ReadLine();
            }

            return headerMap;
        }

        public string ReadLine()
        {
            return Read(RN_ENDING);
        }

        public string ReadToEmpty()
        {
            return Read(HTTP_ENDING);
        }

        /// <summary>
        /// Reads more bytes only while the ending is missing. It returns the text before the first
        /// ending, decoded as UTF-8, and discards that text together with the ending, keeping any
        /// later bytes for the next call. A stream that closes before the ending throws.
        /// </summary>
        private string Read(byte[] ending)
        {
            int index;

            while ((index = readBuffer.Find(ending)) == -1)
            {
                int read = StreamRead(readBuffer.Data, readBuffer.Pos, readBuffer.FreeSpace);
                if (read == 0)
                {
                    throw new Exception("EOS");
                }

                readBuffer.SetRead(read);
            }

            string str = enc.GetString(readBuffer.Data, 0, index);
            readBuffer.Discard(index + ending.Length);

            return str;
        }

        private int StreamRead(byte[] buff, int pos, int count)
        {
            int read = stream.Read(buff, pos, count);
            return read;
        }

        /// <summary>
        /// Disposes of all resources that were allocated.
        /// </summary>
        public void Dispose()
        {
            if (tcpClient != null)
            {
                tcpClient.Close();
            }
        }

        static readonly byte[] HTTP_ENDING = new byte[] { R, N, R, N };
        static readonly byte[] RN_ENDING = new byte[] { R, N };

        #region ASYNC Read

        const int READ_INITIAL_SIZE = 1024;

        public event Action<int> AsyncRead;

        /// <summary>
        /// Starts at most one read loop per instance; the flag is never cleared, so later calls do
        /// nothing. The loop uses its own 1024-byte array and ignores the data it reads.
        /// </summary>
        public void InitiateReadAsync()
        {
            if (readingAsync)
            {
                return;
            }
            readingAsync = true;
            var buffer = new byte[READ_INITIAL_SIZE];
            stream.BeginRead(buffer, 0, buffer.Length, OnRead, buffer);
        }

        /// <summary>
        /// Counts each read and starts the next until the stream ends; any error, including disposal, ends the loop
        /// silently.
        /// </summary>
        private void OnRead(IAsyncResult ar)
        {
            try // Ignore DisposedException and others
            {
                var data = (byte[])ar.AsyncState;
                int read = stream.EndRead(ar);
                if (AsyncRead != null)
                {
                    AsyncRead(read);
                }

                if (read == 0)
                {
                    return;
                }

                // The same array is reused for every following read.
                stream.BeginRead(data, 0, data.Length, OnRead, data);
            }
            catch
            { }
        }

        #endregion
    }
}
