/*
 * Drives a line-based command protocol over TCP to numbered engineering channels, and also handles
 * file transfer and retrieval of a public key for encryption. Each send first discards unread
 * bytes, then writes the command with a trailing LF. It then records the command word in lastCmd
 * and the number of answers to expect in lastCmdInvolvedCh. GetAnswer and RunProject read exactly
 * that many answers through Receive; each answer ends with a line whose last character before LF
 * is '>' or '!'. The channel count comes from GetActiveChannels, so that must run before
 * SendCommandEx or any broadcast whose answer count depends on activeCh. Public methods return an
 * ALLAVIK_ERRORS code and put the matching text in Error for the failures they catch.
 */
namespace ALLAVIK
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Concrete class for Engineering TCP/IP communication
    /// </summary>
    internal class FR_TCP_Client : TcpClient, IHandle
    {
        #region Private data

        // used for communication data analysis 
        private string lastCmd;
        /// <summary>
        /// Number of answers the next GetAnswer or RunProject waits for. Each successful send sets
        /// it, except when SendCommand cannot classify the command; then the previous value stays.
        /// </summary>
        private int lastCmdInvolvedCh;
        // number of active Engineering TCP/IP channel 
        private int activeCh;
        // encryption module class
        private FR_Encryptor encryptor;

        #endregion

        #region Public properties

        /// <summary>
        /// Holds the FR_ErrorTable text of the latest failure. A successful call does not clear it,
        /// so read it only after a non-OK return.
        /// </summary>
        public string Error { get; set; }

        #endregion

        #region Constructor

        public FR_TCP_Client() : base()
        {
            // The encryptor lives as long as this client. CloseCommunication disposes it.
            this.encryptor = new FR_Encryptor();
        }

        #endregion

        #region Public methods

        public ALLAVIK_ERRORS SendCommand(string command)
        {
            NetworkStream stream;

            try
            {
                // GetStream throws InvalidOperationException when the client is not connected;
                // that case is reported as a send failure.
                stream = this.GetStream();
            }
            catch (InvalidOperationException)
            {
                this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND);
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
            }

            // Unread bytes are discarded before writing, so leftovers from an earlier exchange are
            // not counted as answers to this command.
            this.Flush(stream);

            if (stream.CanWrite)
            {
                // The protocol is line based, so every command ends with LF and is sent as UTF-8.
                Byte[] sendBytes = Encoding.UTF8.GetBytes(command + "\n");

                try
                {
                    stream.Write(sendBytes, 0, sendBytes.Length);
                }
                catch (IOException)
                {
                    this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER);
                    return ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER;
                }
                catch (Exception)
                {
                    this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER);
                    return ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER;
                }
                // Splitting on the prefix markers separates the channel part from the command
                // text. For example, "#SGETERR" gives one part, "SGETERR". "#3*RUN p" gives "3"
                // and "RUN p", and "#5|RUN p" gives "5" and "RUN p". Only the first word of the
                // command part becomes lastCmd.
                string[] strs = command.Split(new string[] { "#", "*", "|" }, StringSplitOptions.RemoveEmptyEntries);

                switch (strs.Length)
                {
                    case 1:

                        // A command with no channel part also lands here; for example,
                        // "GETLOGLEVEL" with no prefix still counts as a broadcast command.
                        lastCmd = strs[0].Split(new char[] { ' ' })[0];

                        // SendFile and GetFile send "#FSPUTFILE ..." and "#FSGETFILE ...", which
                        // split into one part, so their later GetAnswer waits for exactly one
                        // answer.
                        if (lastCmd.Equals("FSPUTFILE") || lastCmd.Equals("FSGETFILE"))
                        {
                            // only one answer
                            this.lastCmdInvolvedCh = 1;
                        }
                        else if (lastCmd.Equals("SGETERR") || lastCmd.Equals("CLRERR") ||
                                 lastCmd.Equals("SETLOGLEVEL") || lastCmd.Equals("GETLOGLEVEL") ||
                                 lastCmd.Equals("SHA256") || lastCmd.Equals("RSTENGSTATUS") ||
                                 lastCmd.Equals("FRBREADCRC"))
                        {
                            // these commands should receive answers from all channels and from the OS 
                            this.lastCmdInvolvedCh = this.activeCh + 1;
                        }
                        else
                        {
                            // only one engineering channel answer
                            this.lastCmdInvolvedCh = this.activeCh;
                        }

                        break;
                    case 2:
                        if (command.Contains("*"))
                        {
                            // "#n*" addresses a single channel, so one answer is expected.
                            // "#55*GETPUBKEY" from GetPublicKey takes this path.
                            this.lastCmdInvolvedCh = 1;
                            lastCmd = strs[1].Split(new char[] { ' ' })[0];
                        }
                        else if (command.Contains("|"))
                        {
                            // The part before '|' is a decimal bitmask, one bit per channel. A
                            // non-numeric or overflowing value throws from UInt32.Parse after the
                            // bytes have already been written.
                            uint mask = UInt32.Parse(strs[0]);

                            this.lastCmdInvolvedCh = 0;
                            // The do-while counts the set bits. For mask 5 (binary 101) the count
                            // is 2. A mask of 0 runs once and counts 0, so the next GetAnswer
                            // returns immediately.
                            do
                            {
                                if ((mask & 1) == 1)
                                {
                                    this.lastCmdInvolvedCh++;
                                }
                            }
                            while ((mask >>= 1) != 0);

                            lastCmd = strs[1].Split(new char[] { ' ' })[0];
                        }
                        break;
                    // Three or more parts, or two parts with neither '*' nor '|', leave lastCmd
                    // and lastCmdInvolvedCh as the previous send left them.
                    default: break;
                }

                return ALLAVIK_ERRORS.RET_OK;
            }

            // This is reached only when the stream cannot be written.
            this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND);
            return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
        }

        public ALLAVIK_ERRORS SendCommandEx(string command, int[] channels)
        {
            NetworkStream stream;

            try
            {
                stream = this.GetStream();
            }
            catch (InvalidOperationException e)
            {
                this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND);
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
            }

            // activeCh is 0 until GetActiveChannels succeeds, so before that call every non-empty
            // channel list is refused here.
            if (channels.Length > this.activeCh)
            {
                this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND);
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
            }

            string channelID;
            // A single channel becomes "#n*" with no range check, so {2} gives "#2*" and {55}
            // gives "#55*". The check for channel 55 applies only to the multi-channel branch.
            if (channels.Length == 1)
            {
                // sent to a single channel
                channelID = "#" + channels[0] + "*";
            }
            else if (channels.Length == this.activeCh)
            {
                // sent to all channels
                channelID = "#";
            }
            else
            {
                // sent to multiple channels
                uint mask = 0;
                // For example, channels {1,3} give mask 1|4 = 5 and the prefix "#5|". A repeated
                // channel sets its bit once.
                foreach (int channel in channels)
                {
                    // return error if list contains watchdog channel 
                    if (channel == 55)
                    {
                        this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND);
                        return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
                    }

                    mask |= (uint)1 << (channel - 1);
                }
                channelID = "#" + mask + "|";
            }

            // The caller's command must not carry its own prefix, because the prefix is prepended
            // here.
            string cmd = channelID + command;

            // As in SendCommand, stale bytes are dropped before this command's answers are
            // awaited.
            this.Flush(stream);

            if (stream.CanWrite)
            {
                Byte[] sendBytes = Encoding.UTF8.GetBytes(cmd + "\n");

                try
                {
                    stream.Write(sendBytes, 0, sendBytes.Length);
                }
                catch (IOException)
                {
                    this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER);
                    return ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER;
                }
                catch (Exception)
                {
                    this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER);
                    return ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER;
                }
            }
            else
            {
                this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND);
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
            }

            // As in SendCommand, only the first word names the command, and only the "#" prefix
            // brings the extra answer.
            this.lastCmd = command.Split(new char[] { ' ' })[0];
            
            // A "#" prefix only occurs when the list covers every active channel.
            if (channelID.Equals("#"))
            {
                this.lastCmdInvolvedCh = lastCmd.Equals("SGETERR") || lastCmd.Equals("CLRERR") ||
                         lastCmd.Equals("SETLOGLEVEL") || lastCmd.Equals("GETLOGLEVEL") ||
                         lastCmd.Equals("SHA256") || lastCmd.Equals("RSTENGSTATUS") ||
                         lastCmd.Equals("FRBREADCRC") ? this.activeCh + 1 : this.activeCh;
            }
            else
            {
                // For "#n*" this is 1; for a mask it is the number of list entries.
                this.lastCmdInvolvedCh = channels.Length;
            }

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Gathers the answers to the last send into full_answer, in arrival order. It makes one
        /// Receive call per expected answer, and all of them share a single time budget of
        /// timeout_ms.
        /// </summary>
        public ALLAVIK_ERRORS GetAnswer(out string full_answer, int timeout_ms)
        {
            NetworkStream stream;

            int eopCount = 0;
            // The expected count is taken once at the start, so a send from another caller during
            // the loop does not change it.
            int ch_to_answer = this.lastCmdInvolvedCh;

            int elapsed = 0, total_elapsed = 0;
            int timeout = timeout_ms;

            full_answer = string.Empty;

            try
            {
                stream = this.GetStream();
            }
            catch (Exception e)
            {
                this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_ANSWER);
                return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;
            }

            if (stream.CanRead)
            {
                // With an expected count of 0, the loop never runs, and the method returns RET_OK
                // with an empty answer.
                while (eopCount < ch_to_answer)
                {
                    // The budget is checked before each Receive. A zero budget still makes one
                    // attempt; only a negative one stops the loop.
                    if (timeout < 0)
                    {
                        this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT);
                        return ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT;
                    }

                    // Polling every 10 ms while no data is waiting.
                    ALLAVIK_ERRORS status = this.Receive(stream , out string answer , out elapsed , timeout, 10);
                    if (status != ALLAVIK_ERRORS.RET_OK)
                       return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;

                    full_answer += answer;
                    eopCount++;
                    total_elapsed += elapsed;
                    // For example, with timeout_ms 500, a first answer that takes 320 ms leaves
                    // 180 ms for the second, and a second answer taking 200 ms makes the budget
                    // -20, which stops the loop with a timeout.
                    timeout = timeout_ms - total_elapsed;
                }
                return ALLAVIK_ERRORS.RET_OK;
            }

            this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_ANSWER);
            return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;
        }

        /// <summary>
        /// Uploads a local file. The file is checked first, then opened exclusively. Next,
        /// FSPUTFILE is announced with the file type and bare file name, the content goes through
        /// FR_TCP_YModem.FastSend, and finally one answer is read.
        /// </summary>
        public ALLAVIK_ERRORS SendFile(string src_filename, string file_type, TransferProgressHandler progress)
        {
            string filename = Path.GetFileName(src_filename);
            NetworkStream stream;
            FileStream fs = null;
            FileInfo fileInfo;

            try
            {
                // Set up a file stream and binary reader for the file being uploaded.
                fileInfo = new FileInfo(src_filename);
                // Existence is checked before length, so a missing file reports
                // RET_ERR_FILE_NOT_FOUND and an existing zero-byte file reports
                // RET_ERR_EMPTY_FILE.
                if (!fileInfo.Exists)
                {
                    this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_FILE_NOT_FOUND);
                    return ALLAVIK_ERRORS.RET_ERR_FILE_NOT_FOUND;
                }
                if (fileInfo.Length == 0)
                {
                    this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_EMPTY_FILE);
                    return ALLAVIK_ERRORS.RET_ERR_EMPTY_FILE;
                }
            }
            catch (ArgumentException)
            {
                // Malformed or empty paths make FileInfo throw ArgumentException, which is
                // reported as an invalid source path.
                this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_SOURCE_PATH);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_SOURCE_PATH;
            }
            catch (PathTooLongException)
            {
                this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_SOURCE_PATH);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_SOURCE_PATH;
            }

            try
            {
                // FileShare.None fails the open while another handle has the file open. fs stays
                // null if Open throws, but is set if only GetStream throws, so the catch disposes
                // it conditionally.
                fs = System.IO.File.Open(src_filename, FileMode.Open, FileAccess.Read, FileShare.None);
                stream = this.GetStream();
            }
            catch (Exception e)
            {
                fs?.Dispose();
                this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_FILE_OPEN);
                return ALLAVIK_ERRORS.RET_ERR_FILE_OPEN;
            }

            // Send initialization command
            string sendData = "#FSPUTFILE " + file_type + " " + filename;

            // Send begin command
            if (this.SendCommand(sendData) != ALLAVIK_ERRORS.RET_OK)
            {
                // Error keeps the value SendCommand set.
                fs.Dispose();
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
            }

            // Send File
            using (var binaryReader = new BinaryReader(fs))
            {
                // FastSend writes to the same stream that SendCommand used, right after the
                // command, without reading any answer in between.
                if (FR_TCP_YModem.FastSend(stream, binaryReader, filename, progress) != ALLAVIK_ERRORS.RET_OK)
                {
                    fs.Dispose();
                    this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_FILE);
                    return ALLAVIK_ERRORS.RET_ERR_SEND_FILE;
                }
            }
            fs.Dispose();

            // Check answer
            ALLAVIK_ERRORS status;
            // FSPUTFILE set the expected count to 1, so this waits up to 10 s for a single answer.
            status = this.GetAnswer(out string answer, 10000);

            if (status != ALLAVIK_ERRORS.RET_OK)
            {
                return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;
            }
            else if (answer.Contains(">"))
            {
                // An answer without '>', such as one whose final line ends with '!', falls through
                // to RET_ERR_SEND_FILE.
                return ALLAVIK_ERRORS.RET_OK;
            }

            this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_FILE);
            return ALLAVIK_ERRORS.RET_ERR_SEND_FILE;
        }

        /// <summary>
        /// Downloads a remote file to dst_path under its own name. The destination is created or
        /// truncated first, then FSGETFILE is announced, FR_TCP_YModem.FastGet receives the
        /// content, and one answer is checked.
        /// </summary>
        public ALLAVIK_ERRORS GetFile(string src_filename, string dst_path, string file_type, TransferProgressHandler progress)
        {
            FileStream fs = null;
            NetworkStream stream;

            try
            {
                // get the file stream and network stream
                fs = System.IO.File.Open(Path.Combine(dst_path, src_filename), FileMode.Create , FileAccess.Write, FileShare.None);
                stream = this.GetStream();
            }
            catch (DirectoryNotFoundException)
            {
                // A missing destination directory gets its own code. Any other open or connection
                // failure becomes RET_ERR_FILE_OPEN.
                this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_DEST_PATH);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_DEST_PATH;
            }
            catch (Exception e)
            {
                // fs is null when Open threw and set when only GetStream threw.
                fs?.Dispose();
                this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_FILE_OPEN);
                return ALLAVIK_ERRORS.RET_ERR_FILE_OPEN;
            }

            // Send initialization command
            string sendData = "#FSGETFILE " + file_type + " " + src_filename;

            // Send begin command
            if (this.SendCommand(sendData) != ALLAVIK_ERRORS.RET_OK)
            {
                fs.Dispose();
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
            }

            // There is a fixed 500 ms pause between sending the command and handing the stream to
            // FastGet.
            Thread.Sleep(500);

            // Get File
            using (var binaryWriter = new BinaryWriter(fs))
            {
                // FastGet writes the received data through binaryWriter into the file opened
                // above.
                if (FR_TCP_YModem.FastGet(stream, binaryWriter, progress) != ALLAVIK_ERRORS.RET_OK)
                {
                    fs.Dispose();
                    this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_FILE);
                    return ALLAVIK_ERRORS.RET_ERR_GET_FILE;
                }
            }

            fs.Dispose();

            // check answer
            ALLAVIK_ERRORS status;
            // FSGETFILE set the expected count to 1, so one answer is awaited, with 500 ms
            // allowed.
            status = this.GetAnswer(out string answer, 500);

            if (status != ALLAVIK_ERRORS.RET_OK)
            {
                return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;
            }
            else if (answer.Contains(">"))
            {
                return ALLAVIK_ERRORS.RET_OK;
            }


            this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_FILE);
            return ALLAVIK_ERRORS.RET_ERR_GET_FILE;
        }

        /// <summary>
        /// Starts a project on the given channels and reads one answer per addressed channel. For
        /// each answer, the callback receives the channel number and whether that answer ended its
        /// segment.
        /// </summary>
        public ALLAVIK_ERRORS RunProject(string project_name, 
                                         int[] channels,
                                         int timeout_ms, 
                                         ProjectExecutionHandler callback)
        {
            NetworkStream stream;
            string sendData;

            int eopCount = 0;
            int elapsed = 0, total_elapsed = 0;
            int timeout = timeout_ms;

            try
            {
                // Failing to get the stream is reported here as RET_ERR_GET_ANSWER, unlike the
                // send methods, which report RET_ERR_SEND_COMMAND.
                stream = this.GetStream();
            }
            catch (Exception e)
            {
                this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_ANSWER);
                return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;
            }

            // Send "#ch*RUN project_name" command
            if (channels.Length == 1)
            {
                // sent to a single channel
                sendData = "#" + channels[0] + "*RUN " + project_name;
            }
            else if (channels.Length == this.activeCh)
            {
                // sent to all channels
                sendData = "#RUN " + project_name;
            }
            else
            {
                // sent to multiple channels
                uint mask = 0;
                // This builds the same 1-based bitmask as SendCommandEx, but it does not reject
                // channel 55. A repeated channel sets its bit once.
                for (int i = 0; i < channels.Length; i++)
                {
                    // For example, channels {2,3} set bits 1 and 2, so the mask is 6 and the
                    // command is "#6|RUN name".
                    mask |= (uint)1 << (channels[i] - 1);
                }
                sendData = "#" + mask + "|RUN " + project_name;

            }

            // SendCommand parses sendData again to set lastCmdInvolvedCh: 1 for "#n*RUN", the
            // set-bit count for a mask, and activeCh for "#RUN". Its Error text is replaced with
            // the send-command text.
            if (this.SendCommand(sendData) != ALLAVIK_ERRORS.RET_OK)
            {
                this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND);
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
            }

            // Get the answers on TCP/IP
            int nChannels = this.lastCmdInvolvedCh;
            // The count is copied before the loop, and there is one Receive per expected answer;
            // unlike GetAnswer, this does not gather the answers into one string.
            for (; eopCount < nChannels; eopCount++)
            {
                if (timeout < 0)
                {
                    this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT);
                    return ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT;
                }

                // Polling every 100 ms here, since project answers may take longer to arrive.
                ALLAVIK_ERRORS status = this.Receive(stream, out string answer, out elapsed, timeout, 100);
                if (status != ALLAVIK_ERRORS.RET_OK)
                {
                    this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_ANSWER);
                    return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;
                }

                // Invoke program execution event
                if (callback != null && callback.GetInvocationList().Length != 0)
                {
                    // This is false when the answer holds no '>', as when its final line ended
                    // with '!'.
                    bool endOfSegment = answer.Contains(">");
                    int channelId;

                    // The channel number is read from the first two characters, so an answer
                    // starting with "03" calls back with 3. If those two characters are not a
                    // number, no callback happens for that answer.
                    if (Int32.TryParse(answer.Substring(0, 2), out channelId))
                    {
                        callback.Invoke(channelId, endOfSegment);
                    }
                }
                total_elapsed += elapsed;
                // Same shared budget as GetAnswer: each answer's elapsed time is subtracted from
                // timeout_ms.
                timeout = timeout_ms - total_elapsed;
            }

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Asks channel 55 for the engineering status and counts the characters in the status field
        /// that are not '-'. The result replaces activeCh, so a second call counts afresh.
        /// </summary>
        public ALLAVIK_ERRORS GetActiveChannels()
        {
            NetworkStream stream;

            try
            {
                stream = this.GetStream();
            }
            catch (InvalidOperationException e)
            {
                this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND);
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
            }

            if (stream.CanWrite)
            {
                // This is written directly rather than through SendCommand, so there is no Flush
                // and lastCmd and lastCmdInvolvedCh stay unchanged. The line ends in CR LF instead
                // of a bare LF.
                Byte[] sendBytes = Encoding.UTF8.GetBytes("#55*GETENGSTATUS\r\n");

                try
                {
                    stream.Write(sendBytes, 0, sendBytes.Length);
                }
                catch (IOException)
                {
                    this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER);
                    return ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER;
                }
                catch (Exception)
                {
                    this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER);
                    return ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER;
                }
            }
            else
            {
                this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND);
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
            }

            if (stream.CanRead)
            {
                ALLAVIK_ERRORS status;
                // Reads a single answer within 500 ms, polling every 5 ms.
                status = this.Receive(stream, out string answer, out int elapsed, 500, 5);
                if (status != ALLAVIK_ERRORS.RET_OK)
                {
                    this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_BUFFER);
                    return ALLAVIK_ERRORS.RET_ERR_GET_BUFFER;
                }
                else if (answer.Contains("!"))
                {
                    this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_ANSWER);
                    return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;
                }

                // Three leading and six trailing characters are dropped before counting. An answer
                // shorter than nine characters makes Substring throw, and no catch in this method
                // handles it.
                answer = answer.Substring(3, answer.Length - 9);

                // The count starts from zero, so channels dropped since the last call no longer
                // count.
                this.activeCh = 0;
                for (int i = 0; i < answer.Length; i++)
                {
                    if (answer[i] != '-') this.activeCh++;
                }
            }
            else
            {
                this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_ANSWER);
                return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;
            }

            return ALLAVIK_ERRORS.RET_OK;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Reads one byte at a time until a line ends with '&gt;' or '!' just before its LF, or the
        /// time runs out. It appends every complete line, LF included, to answer, so one answer may
        /// hold several lines. elapsed_ms is set only on success.
        /// </summary>
        private ALLAVIK_ERRORS Receive(NetworkStream stream, out string answer, out int elapsed_ms, int timeout_ms, int delay_ms)
        {
            Stopwatch sw = new Stopwatch();
            byte[] recBytes = new Byte[4096];
            // read is the position in recBytes of the current line. It restarts at 0 after each
            // LF, so recBytes holds one line at a time.
            int read = 0;

            answer = string.Empty;
            elapsed_ms = 0;

            sw.Start();
            try
            {
                while (true)
                {
                    // Timeout has elapsed
                    if (sw.ElapsedMilliseconds > timeout_ms)
                    {
                        this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT);
                        return ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT;
                    }

                    // When no data is waiting, the method sleeps delay_ms, so the timeout can be
                    // overshot by up to about one delay.
                    if (stream.DataAvailable)
                    {
                        int data = stream.ReadByte();

                        // -1 means the peer closed the stream. That is reported with the same
                        // timeout code.
                        if (data == -1)
                        {
                            this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT);
                            return ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT;
                        }

                        recBytes[read] = (byte)data;
                        if (data == 10) // LF
                        {
                            // An LF at the start of a line is not appended, so empty lines are
                            // dropped. The LF byte is not counted either, so the next byte
                            // overwrites it.
                            if (read > 0)
                            {
                                // read + 1 includes the LF just stored at index read.
                                answer += Encoding.UTF8.GetString(recBytes, 0, read + 1);

                                // the line before LF ends with '>' or '!'
                                if ((recBytes[read - 1] == 0x3e) || (recBytes[read - 1] == 0x21)) // '>' || '!'
                                {
                                    break;
                                }

                                // This was not the final line: it stays in answer and the buffer
                                // is reused for the next line.
                                read = 0;
                            }
                        }
                        else
                        {
                            read++;
                        }
                    }
                    else
                    {
                        Thread.Sleep(delay_ms);
                    }
                }
            }
            catch (Exception e)
            {
                // Any read failure, such as a closed socket, is reported as a receive timeout.
                this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT);
                return ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT;
            }

            elapsed_ms = (int)sw.ElapsedMilliseconds;
            sw.Stop();

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Encrypts input with the key obtained by GetPublicKey. On success, output and header come
        /// from the encryptor; on failure both stay null.
        /// </summary>
        public ALLAVIK_ERRORS EncryptData(byte[] input, out byte[] output, out byte[] header)
        {
            output = null;
            header = null;

            // GetPublicKey must have succeeded first, because that is what sets PublicKey in this
            // class.
            if (this.encryptor.PublicKey.Equals(string.Empty))
            {
                this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_ENCRYPT_MISSING_PUBLIC_KEY);
                return ALLAVIK_ERRORS.RET_ERR_ENCRYPT_MISSING_PUBLIC_KEY;
            }

            // Whatever code the encryptor returns, a failure is reported as invalid data.
            if (this.encryptor.Encrypt(input, out output, out header) != ALLAVIK_ERRORS.RET_OK)
            {
                this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_ENCRYPT_INVALID_DATA);
                return ALLAVIK_ERRORS.RET_ERR_ENCRYPT_INVALID_DATA;
            }

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Requests the key from channel 55, checks how the answer ends, and stores and imports the
        /// key text. EncryptData depends on this having succeeded.
        /// </summary>
        public ALLAVIK_ERRORS GetPublicKey()
        {
            ALLAVIK_ERRORS status;

            // Send a command to get public key
            status = this.SendCommand("#55*GETPUBKEY");
            if (status != ALLAVIK_ERRORS.RET_OK)
            {
                this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND);
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
            }

            // "#55*GETPUBKEY" splits into two parts with '*', so GetAnswer waits for exactly one
            // answer.
            status = this.GetAnswer(out string answer, 500);
            if (status != ALLAVIK_ERRORS.RET_OK)
            {
                this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_ANSWER);
                return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;
            }

            // Only an answer whose last line is "55|>" is accepted, so an answer ending in '!' is
            // rejected.
            if (answer.EndsWith("55|>\n"))
            {
                try
                {
                    // Takes 624 characters starting at index 3. A shorter answer throws, and that
                    // is reported as a retrieval failure.
                    this.encryptor.PublicKey = answer.Substring(3,624);
                }
                catch (ArgumentOutOfRangeException)
                {
                    this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_PUBLIC_KEY_RETRIEVAL);
                    return ALLAVIK_ERRORS.RET_ERR_GET_PUBLIC_KEY_RETRIEVAL;
                }

                // PublicKey is already set at this point, even if the import then fails.
                status = this.encryptor.ImportPublicKey(this.encryptor.PublicKey);
                if (status != ALLAVIK_ERRORS.RET_OK)
                {
                    this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_PUBLIC_KEY_RETRIEVAL);
                    return ALLAVIK_ERRORS.RET_ERR_GET_PUBLIC_KEY_RETRIEVAL;
                }
            }
            else
            {
                this.Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_PUBLIC_KEY_RETRIEVAL);
                return ALLAVIK_ERRORS.RET_ERR_GET_PUBLIC_KEY_RETRIEVAL;
            }
            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Closes the connection and disposes the encryptor, so this client cannot be used again
        /// afterwards. It returns RET_OK in every case.
        /// </summary>
        public ALLAVIK_ERRORS CloseCommunication()
        {
            this.Close();
            this.encryptor.Dispose();
            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Discards whatever has already arrived without waiting for more, so bytes that arrive
        /// after this loop are still read by the next Receive.
        /// </summary>
        private void Flush(NetworkStream stream)
        {
            if (stream.CanRead)
            {
                while (stream.DataAvailable)
                {
                    stream.ReadByte();
                }
            }
        }

        #endregion
    }
}
