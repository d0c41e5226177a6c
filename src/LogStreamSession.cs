/*
 * Connects to a logger endpoint on TCP port 1235 and collects its newline-separated output in a
 * bounded in-memory queue until the caller stops the session. Start opens the connection with a
 * timeout and launches a background thread running ReaderLoop, which polls the stream, splits the
 * bytes into lines and passes each one to AcceptLine. AcceptLine drops empty lines, parses and
 * filters the rest by level and channel, keeps unparsed lines verbatim, and evicts the oldest
 * lines once the byte budget is exceeded. Stop sets a volatile flag for the reader, waits for it,
 * closes the socket and joins the queued lines into a LogStreamResult that also carries the drop
 * and malformed counts. ValidateOptions is a separate static check of an options object.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Collections.Generic;

namespace ALLAVIK
{
    /// <summary>
    /// Logger-socket session. Owns the TCP client to the logger endpoint
    /// (port 1235) and the background reader thread that captures incoming
    /// lines into an in-memory buffer.
    /// </summary>
    internal sealed class LogStreamSession
    {
        public const int LOGGER_PORT = 1235;
        private const int CONNECT_TIMEOUT_MS = 2000;
        private const int THREAD_JOIN_TIMEOUT_MS = 2000;
        private const int MIN_BUFFER_BYTES = 4096;
        /// <summary>
        /// Sleep between DataAvailable polls when nothing is waiting, so the reader does not spin.
        /// </summary>
        private const int READ_POLL_MS = 20;
        /// <summary>
        /// During the stop drain, once data has arrived, this much silence ends the loop early.
        /// </summary>
        private const int DRAIN_QUIET_MS = 250;
        /// <summary>
        /// Upper bound on how long the reader keeps draining after Stop is requested.
        /// </summary>
        private const int STOP_DRAIN_MS = 1000;

        private readonly string remoteIp;
        private readonly LogStreamOptions options;
        private readonly IHandle originHandle;

        private readonly object bufferLock = new object();
        private readonly Queue<string> buffer = new Queue<string>();
        /// <summary>
        /// Running UTF-8 byte total of the queued lines, counting one extra byte per line for the
        /// '\n' that Stop inserts; AcceptLine compares it against MaxBufferBytes.
        /// </summary>
        private long currentBytes;
        private long linesDropped;
        private long bytesDropped;
        private long malformedLines;

        /// <summary>
        /// Written by Stop on the caller's thread and read by ReaderLoop on the reader thread, so
        /// it must be volatile for the reader to see the change.
        /// </summary>
        private volatile bool stopRequested;
        private TcpClient socket;
        private Thread readerThread;
        private bool started;

        public IHandle OriginHandle
        {
            get { return originHandle; }
        }

        public LogStreamSession(string remoteIp, IHandle originHandle, LogStreamOptions options)
        {
            this.remoteIp = remoteIp;
            this.originHandle = originHandle;
            this.options = options;
        }

        /// <summary>
        /// Open the logger socket and start the background reader thread.
        /// Returns RET_OK on success, or one of the log-specific error
        /// codes on failure.
        /// </summary>
        public ALLAVIK_ERRORS Start()
        {
            // A second Start on a running session is refused without touching the existing socket
            // or thread.
            if (started)
            {
                return ALLAVIK_ERRORS.RET_ERR_LOG_NOT_ACTIVE;
            }

            try
            {
                socket = new TcpClient();
                // BeginConnect plus WaitOne gives the connect a 2000 ms limit. IPAddress.Parse
                // throws on a malformed address, which the catch below turns into
                // RET_ERR_LOG_CONNECT_FAILED.
                IAsyncResult conn = socket.BeginConnect(IPAddress.Parse(remoteIp), LOGGER_PORT, null, null);
                if (!conn.AsyncWaitHandle.WaitOne(CONNECT_TIMEOUT_MS))
                {
                    socket.Close();
                    socket = null;
                    return ALLAVIK_ERRORS.RET_ERR_LOG_CONNECT_FAILED;
                }
                // EndConnect surfaces a refused or failed connection as an exception, which is
                // caught below.
                socket.EndConnect(conn);
            }
            catch (Exception)
            {
                if (socket != null)
                {
                    try { socket.Close(); } catch { }
                    socket = null;
                }
                return ALLAVIK_ERRORS.RET_ERR_LOG_CONNECT_FAILED;
            }

            // The reader starts only after the connection has succeeded, because ReaderLoop calls
            // socket.GetStream() right away.
            readerThread = new Thread(ReaderLoop);
            readerThread.IsBackground = true;
            readerThread.Name = "FR_LogStream_Reader";
            readerThread.Start();
            started = true;
            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Stop the session: signal the reader, join with a timeout,
        /// close the socket, and produce a result by draining the buffer.
        /// Returns RET_OK, or RET_ERR_LOG_NOT_ACTIVE when the session was
        /// not started.
        /// </summary>
        public ALLAVIK_ERRORS Stop(out LogStreamResult result)
        {
            result = null;
            if (!started)
            {
                return ALLAVIK_ERRORS.RET_ERR_LOG_NOT_ACTIVE;
            }

            // The reader sees this flag on its next pass and drains for up to STOP_DRAIN_MS before
            // it exits, so the join waits long enough for it.
            stopRequested = true;
            if (readerThread != null)
            {
                readerThread.Join(3000);
            }

            // The socket is closed after the join, so the reader is not cut off in the middle of
            // draining.
            try { socket?.Close(); } catch { }

            LogStreamResult r = new LogStreamResult();
            // Taken under the lock so a reader thread that outlived the join cannot change the
            // queue or counters while they are copied.
            lock (bufferLock)
            {
                StringBuilder sb = new StringBuilder((int)Math.Min(currentBytes + buffer.Count, int.MaxValue));
                long lines = 0;
                // Lines are joined with '\n' and there is no trailing newline: a queue of "ab" and
                // "c" gives "ab\nc", with LinesReturned 2 and BytesReturned 4.
                foreach (string s in buffer)
                {
                    if (lines > 0)
                    {
                        sb.Append('\n');
                    }
                    sb.Append(s);
                    lines++;
                }
                r.Data = sb.ToString();
                r.LinesReturned = lines;
                r.BytesReturned = Encoding.UTF8.GetByteCount(r.Data);
                r.LinesDropped = linesDropped;
                r.BytesDropped = bytesDropped;
                r.MalformedLines = malformedLines;
            }

            socket = null;
            started = false;
            result = r;
            return ALLAVIK_ERRORS.RET_OK;
        }

        private void ReaderLoop()
        {
            byte[] readBuf = new byte[MIN_BUFFER_BYTES];
            List<byte> carry = new List<byte>(8192);
            NetworkStream stream = null;
            try
            {
                stream = socket.GetStream();
            }
            catch (Exception)
            {
                return;
            }

            // MaxValue means no deadline has been set yet. The first pass that sees stopRequested
            // sets it once, to now plus STOP_DRAIN_MS.
            DateTime drainDeadline = DateTime.MaxValue;
            DateTime lastReadAt = DateTime.UtcNow;
            bool drainingActive = false;

            try
            {
                while (true)
                {
                    bool stopping = stopRequested;
                    if (stopping && drainDeadline == DateTime.MaxValue)
                    {
                        drainDeadline = DateTime.UtcNow.AddMilliseconds(STOP_DRAIN_MS);
                    }

                    bool available;
                    try
                    {
                        available = stream.DataAvailable;
                    }
                    catch (Exception)
                    {
                        break;
                    }

                    // Reads happen only when DataAvailable is true, so Read does not block and the
                    // loop keeps checking the stop flag.
                    if (available)
                    {
                        int read;
                        try
                        {
                            read = stream.Read(readBuf, 0, readBuf.Length);
                        }
                        catch (Exception)
                        {
                            break;
                        }
                        // A read of zero bytes means the remote side closed the connection.
                        if (read <= 0)
                        {
                            break;
                        }

                        for (int i = 0; i < read; i++)
                        {
                            carry.Add(readBuf[i]);
                        }

                        int newlineIdx;
                        // Each complete line is cut at its '\n' and decoded without the newline.
                        // For example, a carry of "ab\ncd" emits "ab" and leaves "cd" for the next
                        // read. Bytes still in carry when the loop exits are not added to the
                        // buffer.
                        while ((newlineIdx = carry.IndexOf((byte)'\n')) >= 0)
                        {
                            byte[] lineBytes = new byte[newlineIdx];
                            carry.CopyTo(0, lineBytes, 0, newlineIdx);
                            string line = Encoding.UTF8.GetString(lineBytes);
                            carry.RemoveRange(0, newlineIdx + 1);
                            AcceptLine(line);
                        }

                        // A line that outgrows the buffer capacity is emitted in pieces. A UTF-8
                        // character cut at the end stays in carry and starts the next piece.
                        if (carry.Count >= options.MaxBufferBytes)
                        {
                            // The loop steps back over at most three continuation bytes (10xxxxxx)
                            // to find the start of the final character. If carry ends in E2 82,
                            // lead stops at E2 and 2 is less than 3, so cut moves back two bytes
                            // and E2 82 stays in carry. A complete E2 82 AC, or an ASCII last
                            // byte, leaves cut unchanged.
                            int cut = carry.Count, lead = cut - 1;
                            while (lead > 0 && cut - lead < 4 && (carry[lead] & 0xC0) == 0x80) lead--;
                            if (carry[lead] >= 0xC0 && cut - lead < (carry[lead] >= 0xF0 ? 4 : carry[lead] >= 0xE0 ? 3 : 2)) cut = lead;
                            string partial = Encoding.UTF8.GetString(carry.GetRange(0, cut).ToArray());
                            carry.RemoveRange(0, cut);
                            AcceptLine(partial);
                        }

                        lastReadAt = DateTime.UtcNow;
                        // Data seen after stop was requested switches on the quiet-gap exit below.
                        if (stopping)
                        {
                            drainingActive = true;
                        }
                    }
                    else
                    {
                        // If no data at all arrives after stop was requested, the loop runs until
                        // drainDeadline, about one second.
                        if (stopping)
                        {
                            DateTime now = DateTime.UtcNow;
                            if (now >= drainDeadline)
                            {
                                break;
                            }
                            // Once data arrived during the drain, stop on a quiet stretch.
                            if (drainingActive && (now - lastReadAt).TotalMilliseconds >= DRAIN_QUIET_MS)
                            {
                                break;
                            }
                        }
                        Thread.Sleep(READ_POLL_MS);
                    }
                }
            }
            catch (Exception)
            {
                // Swallow: socket close or thread abort can land here.
                // The buffer reflects whatever was successfully decoded.
            }
        }

        /// <summary>
        /// Called only from the reader thread. Each line that is kept is queued under bufferLock,
        /// and the oldest lines are evicted to keep currentBytes within MaxBufferBytes.
        /// </summary>
        private void AcceptLine(string rawLine)
        {
            if (rawLine == null)
            {
                return;
            }

            // Strip trailing CR for CRLF endpoints.
            if (rawLine.Length > 0 && rawLine[rawLine.Length - 1] == '\r')
            {
                rawLine = rawLine.Substring(0, rawLine.Length - 1);
            }

            // Blank lines, including a lone "\r", are never queued and never counted.
            if (rawLine.Length == 0)
            {
                return;
            }

            bool malformed = false;
            if (!FR_LogParser.TryParse(rawLine, out LogLine parsed))
            {
                malformed = true;
                // Unparsed lines are still preserved verbatim - they may
                // carry useful diagnostic output.
            }

            // Only lines that parsed are filtered by level and channel. Malformed lines always
            // pass and are counted in malformedLines.
            if (!malformed)
            {
                if (!PassesFilter(parsed))
                {
                    return;
                }
            }

            long byteLen = Encoding.UTF8.GetByteCount(rawLine) + 1; // +1 for the eventual '\n' separator on output

            lock (bufferLock)
            {
                buffer.Enqueue(rawLine);
                currentBytes += byteLen;
                if (malformed)
                {
                    malformedLines++;
                }

                // Eviction always leaves the newest line, so a single line larger than
                // MaxBufferBytes is still kept. Each evicted line adds its length plus one to
                // bytesDropped.
                while (currentBytes > options.MaxBufferBytes && buffer.Count > 1)
                {
                    string dropped = buffer.Dequeue();
                    long droppedLen = Encoding.UTF8.GetByteCount(dropped) + 1;
                    currentBytes -= droppedLen;
                    linesDropped++;
                    bytesDropped += droppedLen;
                }
            }
        }

        /// <summary>
        /// Passes a line whose Level is at least MinLevel and, when Channels is non-empty, whose
        /// Channel matches one of its entries; a null or empty Channels allows every channel.
        /// </summary>
        private bool PassesFilter(LogLine line)
        {
            if (line.Level < options.MinLevel)
            {
                return false;
            }
            if (options.Channels != null && options.Channels.Length > 0)
            {
                for (int i = 0; i < options.Channels.Length; i++)
                {
                    if (options.Channels[i] == line.Channel)
                    {
                        return true;
                    }
                }
                return false;
            }
            return true;
        }


        /// <summary>
        /// Validate user-supplied options. Returns true when the options
        /// are coherent; out-of-range values are reported instead of
        /// silently clamped so misconfigured callers see a clear error.
        /// </summary>
        public static bool ValidateOptions(LogStreamOptions options)
        {
            if (options == null)
            {
                return false;
            }
            // Only levels 1 through 4 are accepted, and MaxBufferBytes must be at least 4096
            // bytes.
            if (options.MinLevel < 1 || options.MinLevel > 4)
            {
                return false;
            }
            if (options.MaxBufferBytes < MIN_BUFFER_BYTES)
            {
                return false;
            }
            // Null Channels is allowed and means no channel filter. Otherwise every entry must
            // pass FR_LogParser.IsValidChannel.
            if (options.Channels != null)
            {
                for (int i = 0; i < options.Channels.Length; i++)
                {
                    if (!FR_LogParser.IsValidChannel(options.Channels[i]))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
