/*
 * Wraps a NetworkStream and keeps received bytes in a growable array, so callers can peek, search
 * for delimiters and read lines before consuming anything. Every network read goes through
 * BufferData or BufferAllData: each issues BeginRead, then polls an AutoResetEvent in 100 ms
 * slices until ReadCallback signals. The callback passes the byte count or an exception back
 * through shared fields. A one-shot timer armed with ReadTimeout closes the whole stream on
 * expiry; the cleared isOpen flag ends the polling loops, which then throw IOException. Writes go
 * straight to the network stream, and two static helpers parse header text and query strings into
 * KeyValueQueue maps.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using SolbeVex.Common.Collections;
namespace SolbeVex.Common.IO.Streams {
    public class BufferedNetworkStream : Stream {
        /// <summary>
        /// Minimum number of bytes requested per network read, and the headroom BufferAllData grows
        /// the array for.
        /// </summary>
        private const int blockReadSize = 1024; // for expanding the read buffer
        /// <summary>
        /// Initial array capacity; the array only grows, by doubling from this size.
        /// </summary>
        private const int bufferDataSize = 1024 * 4;

        /// <summary>
        /// Counted in ReadCallback from each completed EndRead, so it includes bytes still buffered
        /// and not yet returned to callers.
        /// </summary>
        private long totalBytesRead;
        private long totalBytesWritten;

        // buffered stream needs to be able to access streamed data without removing it
        private int bufferedDataCount;
        /// <summary>
        /// Valid data occupies indices 0 to bufferedDataCount-1; consuming bytes shifts the
        /// remaining ones to the front.
        /// </summary>
        private byte[] bufferedData;

        private readonly NetworkStream netStream;

        // timeout management
        private readonly Timer readTimeoutTimer;
        /// <summary>
        /// Signalled by ReadCallback when a BeginRead finishes; the waiting loops poll it rather
        /// than block, so they also notice isOpen going false.
        /// </summary>
        private readonly AutoResetEvent readEvent = new AutoResetEvent(false);
        /// <summary>
        /// Cleared by Close, including the timer-driven close; the read loops check it to stop
        /// waiting and throw.
        /// </summary>
        private bool isOpen;
        private int readTimeout;
        /// <summary>
        /// currentRead and netReadException hand the result of one asynchronous read from
        /// ReadCallback back to the waiting loop; both are reset before each buffering pass.
        /// </summary>
        private int currentRead;
        private Exception netReadException;

        public BufferedNetworkStream(NetworkStream stream) {
            this.isOpen = true;
            this.totalBytesRead = 0;
            this.totalBytesWritten = 0;
            this.bufferedDataCount = 0;

            // create first buffer
            this.bufferedData = new byte[BufferedNetworkStream.bufferDataSize];

            // reference to real stream
            this.netStream = stream;
            // -1 equals Timeout.Infinite, so Change(readTimeout, ...) leaves the timer unarmed
            // until a positive value is set.
            this.readTimeout = -1; // timeout disabled

            // Created without a due time, so it cannot fire until a read method arms it.
            this.readTimeoutTimer = new Timer(this.ReadTimeoutCallback);
        }

        #region Stream Properties

        public long TotalBytesRead {
            get {
                return this.totalBytesRead;
            }
        }

        public long TotalBytesWritten {
            get {
                return this.totalBytesWritten;
            }
        }

        public override bool CanTimeout {
            get {
                return true;
            }
        }

        /// <summary>
        /// Milliseconds the timer waits during a buffered read before closing the whole stream; the
        /// value is read again each time a read method arms the timer.
        /// </summary>
        public override int ReadTimeout {
            get {
                return this.readTimeout;
            }
            set {
                this.readTimeout = value;
            }
        }

        /// <summary>
        /// Delegated to the socket stream, since writes are not buffered here.
        /// </summary>
        public override int WriteTimeout {
            get {
                return this.netStream.WriteTimeout;
            }
            set {
                this.netStream.WriteTimeout = value;
            }
        }

        public override bool CanRead {
            get {
                return true;
            }
        }

        public override bool CanSeek {
            get {
                return false;
            }
        }

        public override bool CanWrite {
            get {
                return true;
            }
        }

        /// <summary>
        /// Reports the count of bytes currently held in the buffer, not a length of the network
        /// data.
        /// </summary>
        public override long Length {
            get {
                return this.bufferedDataCount;
            }
        }

        public override long Position {
            get {
                throw new NotSupportedException();
            }
            set {
                throw new NotSupportedException();
            }
        }

        #endregion

        /// <summary>
        /// Also invoked from the timer thread on timeout; clearing isOpen is what makes a pending
        /// wait loop exit.
        /// </summary>
        public override void Close() {
            this.readTimeoutTimer.Dispose();
            this.isOpen = false;
            this.netStream.Close();
            // clear buffered data
            this.bufferedDataCount = 0;
        }

        public override void Flush() {
            // writes go straight to the network; buffered read data stays
            this.netStream.Flush();
        }

        public override void SetLength(long len) {
            throw new NotSupportedException();
        }

        public override long Seek(long pos, SeekOrigin o) {
            throw new NotSupportedException();
        }

        /// <summary>
        /// totalBytesWritten is updated only after the write returns, so a throwing write leaves it
        /// unchanged.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int size) {
            this.netStream.Write(buffer, offset, size);
            this.totalBytesWritten += size;
        }

        /// <summary>
        /// Blocks until size bytes are buffered and always returns size, never a short count.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int size) {
            this.readTimeoutTimer.Change(this.readTimeout, Timeout.Infinite);
            var result = this.ReadOrPeek(buffer, offset, size, false);
            this.readTimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);

            return result;
        }

        /// <summary>
        /// Returns the byte value 0-255; a closed connection surfaces as an exception from
        /// ReadCallback rather than as -1.
        /// </summary>
        public override int ReadByte() {
            return this.ReadOrPeekByte(false);
        }

        public void Write(byte[] buffer) {
            this.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Copies size bytes like Read but leaves them buffered, so a following Read or
        /// FindDelimiter sees the same bytes.
        /// </summary>
        public int Peek(byte[] buffer, int offset, int size) {
            return this.ReadOrPeek(buffer, offset, size, true);
        }

        public int PeekByte() {
            return this.ReadOrPeekByte(true);
        }

        /// <summary>
        /// Appends what the socket reports as available, up to blockReadSize bytes in total,
        /// without waiting once DataAvailable is false; returns the new buffered count.
        /// </summary>
        public int BufferAllData() {
            this.readTimeoutTimer.Change(this.readTimeout, Timeout.Infinite);

            var blockCnt = BufferedNetworkStream.blockReadSize;

            // expand buffer
            if (this.bufferedDataCount + blockCnt > this.bufferedData.Length) {
                // Doubling example: with capacity 4096 and 3500 bytes buffered, 3500+1024 exceeds
                // 4096, so the array becomes 8192.
                var newSize = this.bufferedData.Length;
                while (this.bufferedDataCount + blockCnt > newSize) {
                    newSize = newSize * 2;
                }
                var tempBuff = new byte[newSize];
                Buffer.BlockCopy(this.bufferedData, 0, tempBuff, 0, this.bufferedDataCount);
                this.bufferedData = tempBuff;
            }

            this.currentRead = 0;
            this.netReadException = null;
            // one block at most: the buffer has room for one more block only
            while (blockCnt > 0 && this.netStream.DataAvailable && this.isOpen) {
                // read one chunk of bytes from network
                this.netStream.BeginRead(
                    this.bufferedData,
                    this.bufferedDataCount,
                    blockCnt,
                    this.ReadCallback,
                    null
                    );

                // Empty body: waits in 100 ms slices so that a timeout close ends the wait even if
                // the read never completes.
                do {
                    // processing input streams using events with timeout
                } while (!this.readEvent.WaitOne(100, false) && this.isOpen);

                if (this.netReadException != null) {
                    throw this.netReadException;
                }

                // blockCnt shrinks by each chunk, so the total written stays within the room
                // reserved above.
                blockCnt -= this.currentRead;
                this.bufferedDataCount += this.currentRead;
            }

            // Reached when the timer or another caller closed the stream during the loop.
            if (!this.isOpen) {
                throw new IOException(
                    "Stopped while buffering all bytes (" + this.currentRead + " bytes read)",
                    new SocketException(10054));
            }

            this.readTimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);

            return this.bufferedDataCount;
        }

        /// <summary>
        /// Returns the delimiter's start index, buffering at least one more byte per round until it
        /// appears; the data and the delimiter stay buffered. Only the timeout ends the wait if it
        /// never arrives.
        /// </summary>
        public int BufferDataUntil(byte[] delimiter) {
            this.readTimeoutTimer.Change(this.readTimeout, Timeout.Infinite);

            var idx = this.FindDelimiter(delimiter);

            while (idx == -1) {
                this.BufferData(this.bufferedDataCount + 1);
                idx = this.FindDelimiter(delimiter);
            }

            this.readTimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);

            return idx;
        }

        /// <summary>
        /// Same loop as the other overload, but matching goes through the bitmask.
        /// </summary>
        public int BufferDataUntil(byte[] delimiter, byte[] bitmask) {
            this.readTimeoutTimer.Change(this.readTimeout, Timeout.Infinite);

            var idx = this.FindDelimiter(delimiter, bitmask);

            while (idx == -1) {
                this.BufferData(this.bufferedDataCount + 1);
                idx = this.FindDelimiter(delimiter, bitmask);
            }

            this.readTimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);

            return idx;
        }

        /// <summary>
        /// Plain scan from the buffer start; a null delimiter, or fewer buffered bytes than its
        /// length, gives -1, and an empty delimiter matches at 0.
        /// </summary>
        public int FindDelimiter(byte[] delimiter) {
            if (delimiter != null) {
                var maxDelimiterStart = this.bufferedDataCount - delimiter.Length;

                for (var currDataIdx = 0; currDataIdx <= maxDelimiterStart; currDataIdx++) {
                    var matchedAll = true;

                    for (var subDelimiterIdx = 0; subDelimiterIdx < delimiter.Length; subDelimiterIdx++) {
                        if (this.bufferedData[currDataIdx + subDelimiterIdx] != delimiter[subDelimiterIdx]) {
                            matchedAll = false;
                            break;
                        }
                    }

                    if (matchedAll) {
                        return currDataIdx;
                    }
                }
            }

            return -1;
        }

        public int FindDelimiter(byte[] delimiter, byte[] bitmask) {
            if (delimiter != null) {
                var maxDelimiterStart = this.bufferedDataCount - delimiter.Length;

                for (var currDataIdx = 0; currDataIdx <= maxDelimiterStart; currDataIdx++) {
                    var matchedAll = true;

                    for (var subDataIdx = 0; subDataIdx < delimiter.Length; subDataIdx++) {
                        // Each buffered byte is ANDed with the mask byte at the same position
                        // before comparing, so mask 0xDF with delimiter 0x41 matches both 0x41 and
                        // 0x61 (0x61 & 0xDF = 0x41). The bitmask must be at least as long as the
                        // delimiter or indexing throws.
                        if ((this.bufferedData[currDataIdx + subDataIdx] & bitmask[subDataIdx]) != delimiter[subDataIdx]) {
                            matchedAll = false;
                            break;
                        }
                    }

                    if (matchedAll) {
                        return currDataIdx;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// BufferLine returns the index where the terminator starts; the line plus its CR LF or LF
        /// is consumed, but only the bytes before the terminator are decoded as UTF-8.
        /// </summary>
        public string ReadLine() {
            this.readTimeoutTimer.Change(this.readTimeout, Timeout.Infinite);

            var lineSize = this.BufferLine();
            // Example: buffer "ab\r\n" gives lineSize 2 with byte 13 at index 2, so 4 bytes are
            // consumed and "ab" is returned.
            var endDelimiterSize = this.bufferedData[lineSize] == 13 ? 2 : 1;

            var lineData = new byte[lineSize + endDelimiterSize];
            this.Read(lineData, 0, lineData.Length);

            this.readTimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);

            return System.Text.Encoding.UTF8.GetString(lineData, 0, lineSize);
        }

        /// <summary>
        /// Reads lines until an empty one; unlike ReadLine, each line keeps its terminator in the
        /// result, including the final blank line's.
        /// </summary>
        public string ReadToEmpty() {
            this.readTimeoutTimer.Change(this.readTimeout, Timeout.Infinite);

            var result = new StringBuilder();
            int lineSize;
            do {
                lineSize = this.BufferLine();
                var endDelimiterSize = this.bufferedData[lineSize] == 13 ? 2 : 1;

                var lineData = new byte[lineSize + endDelimiterSize];
                this.Read(lineData, 0, lineData.Length);

                result.Append(System.Text.Encoding.UTF8.GetString(lineData, 0, lineData.Length));
            } while (lineSize != 0);

            this.readTimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);

            return result.ToString();
        }

        /// <summary>
        /// Makes sure size bytes are buffered, then drops them from the front without copying them
        /// out.
        /// </summary>
        public void Discard(int size) {
            this.readTimeoutTimer.Change(this.readTimeout, Timeout.Infinite);

            this.BufferData(size);

            this.bufferedDataCount -= size;
            Buffer.BlockCopy(this.bufferedData, size, this.bufferedData, 0, this.bufferedDataCount);

            this.readTimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Splits each line at its first colon; keys are trimmed and lower-cased, values trimmed,
        /// and lines without a colon are skipped. "Host: a:80" gives "host" -&gt; "a:80", since
        /// later colons stay in the value.
        /// </summary>
        public static KeyValueQueue<string> GetHeaderMap(string message) {
            var properties = new KeyValueQueue<string>();

            var strReader = new StringReader(message);
            var line = strReader.ReadLine();
            while (line != null) {
                var keyValue = line.Split(new char[] { ':' }, 2);
                if (2 == keyValue.Length) {
                    properties.Add(keyValue[0].Trim().ToLower(), keyValue[1].Trim());
                }
                line = strReader.ReadLine();
            }

            return properties;
        }

        /// <summary>
        /// Each '&amp;'-separated part becomes one entry; the key is lower-cased but not
        /// URL-decoded, and the value is URL-decoded, or empty when there is no '='. An empty input
        /// yields one entry with an empty key.
        /// </summary>
        public static KeyValueQueue<string> GetRequestMap(string requestParams) {
            var result = new KeyValueQueue<string>();

            var reqParams = requestParams.Split(new char[] { '&' });
            foreach (var reqParam in reqParams) {
                var pair = reqParam.Split(new char[] { '=' }, 2);
                result.Add(pair[0].ToLower(), pair.Length == 2 ? HttpUtility.UrlDecode(pair[1]) : string.Empty);
            }

            return result;
        }

        #region Internal

        // Buffer next size bytes
        private int BufferData(int size) {
            // Does nothing when enough bytes are already buffered.
            if (size > this.bufferedDataCount) {
                // read next chunk of bytes from network
                var readCount = Math.Max(size - this.bufferedDataCount, BufferedNetworkStream.blockReadSize);
                var totalReadCount = this.bufferedDataCount + readCount;

                // expand buffer
                if (totalReadCount > this.bufferedData.Length) {
                    int newSize = this.bufferedData.Length;
                    // Doubles until the requested read fits after the existing data.
                    while (this.bufferedDataCount + readCount > newSize) {
                        newSize = newSize * 2;
                    }
                    var newBuffer = new byte[newSize];
                    Buffer.BlockCopy(this.bufferedData, 0, newBuffer, 0, this.bufferedDataCount);
                    this.bufferedData = newBuffer;
                }

                this.currentRead = 0;
                this.netReadException = null;
                // One BeginRead may return fewer bytes than asked, so the loop repeats until size
                // bytes are held; readCount shrinks each round so reads never run past the space
                // reserved above.
                while (this.bufferedDataCount < size && this.isOpen) {
                    // read one chunk of bytes from network
                    this.netStream.BeginRead(
                        this.bufferedData,
                        this.bufferedDataCount,
                        readCount,
                        this.ReadCallback,
                        null
                        );

                    do {
                        // processing input streams using events with timeout
                    } while (!this.readEvent.WaitOne(100, false) && this.isOpen);

                    if (this.netReadException != null) {
                        throw this.netReadException;
                    }

                    readCount -= this.currentRead;
                    this.bufferedDataCount += this.currentRead;

                }

                // Reached when the stream was closed, for example by the timeout, before enough
                // bytes arrived.
                if (!this.isOpen) {
                    throw new IOException(
                        "Stopped while buffering " + size + " bytes (" + this.currentRead + " bytes read)",
                        new SocketException(10054));
                }
            }

            return this.bufferedDataCount;
        }

        /// <summary>
        /// Returns the index where the terminator begins, buffering more data one read at a time
        /// until FindLine succeeds.
        /// </summary>
        private int BufferLine() {
            var lineEnd = this.FindLine();

            // read data from net until target found
            while (lineEnd == -1) {
                this.BufferData(this.bufferedDataCount + 1);
                lineEnd = this.FindLine();
            }

            return lineEnd;
        }

        /// <summary>
        /// Returns the index of the first LF, or of a CR directly followed by LF. A lone CR is not
        /// a terminator, and a CR in the last byte waits for more data. Example: "a\rb\n" returns
        /// 3.
        /// </summary>
        private int FindLine() {
            // A buffer holding only LF is handled apart because the loop below needs at least two
            // bytes.
            if (this.bufferedDataCount == 1 && this.bufferedData[0] == 10) {
                return 0;
            } else if (this.bufferedDataCount > 1) {
                var i = 0;
                for (; i <= this.bufferedDataCount - 2; i++) {
                    if (this.bufferedData[i] == 10 || (this.bufferedData[i] == 13 && this.bufferedData[i + 1] == 10)) {
                        return i;
                    }
                }
                if (this.bufferedData[i] == 10) {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Shared by Read and Peek; offset and size are not checked here, so Buffer.BlockCopy
        /// throws if they exceed the destination.
        /// </summary>
        private int ReadOrPeek(byte[] buffer, int offset, int size, bool peek) {
            this.readTimeoutTimer.Change(this.readTimeout, Timeout.Infinite);

            this.BufferData(size);

            // copy to destination
            Buffer.BlockCopy(this.bufferedData, 0, buffer, offset, size);

            if (!peek) {
                // move buffered data (remove readed/peeked data)
                this.bufferedDataCount -= size;
                Buffer.BlockCopy(this.bufferedData, size, this.bufferedData, 0, this.bufferedDataCount);
            }

            this.readTimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);

            return size;
        }

        /// <summary>
        /// Returns buffered index 0 widened to int, consuming it unless peeking.
        /// </summary>
        private int ReadOrPeekByte(bool peek) {
            this.readTimeoutTimer.Change(this.readTimeout, Timeout.Infinite);

            this.BufferData(1);

            var result = this.bufferedData[0];

            if (!peek) {
                // move buffered data (remove readed/peeked data)
                this.bufferedDataCount--;
                Buffer.BlockCopy(this.bufferedData, 1, this.bufferedData, 0, this.bufferedDataCount);
            }

            this.readTimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);

            return result;
        }

        #region Async Call Backs

        /// <summary>
        /// Runs on an I/O completion thread. A zero-byte read becomes an IOException so the waiting
        /// loop throws instead of reissuing reads, and the event is set on every path so the waiter
        /// always wakes.
        /// </summary>
        private void ReadCallback(IAsyncResult ar) {
            if (this.isOpen) {
                try {
                    this.currentRead = this.netStream.EndRead(ar);
                    this.totalBytesRead += this.currentRead;
                    if (this.currentRead == 0) {
                        throw new IOException(
                            "Connection closed by client",
                            new SocketException(10054));
                    }
                } catch (Exception ex) {
                    this.netReadException = ex;
                }
            } else {
                this.currentRead = 0;
            }
            this.readEvent.Set();
        }

        /// <summary>
        /// Timer thread: closing the stream is the timeout itself; the waiting loop then sees
        /// isOpen false and throws.
        /// </summary>
        private void ReadTimeoutCallback(object state) {
            this.Close();
        }

        #endregion

        #endregion
    }
}
