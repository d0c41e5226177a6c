/*
 * Drives a line-based text command protocol over one TCP connection, where a leading "#" header
 * picks the targets: "#N*" for one channel, "#MASK|" for a decimal bitmask of channels, and a bare
 * "#" for all active channels. Each send path discards unread bytes, writes the newline-terminated
 * command and records how many answer blocks to expect. GetAnswer and RunProject then read exactly
 * that many blocks through Receive, each block ending in a line whose last character is ">" or
 * "!". Until GetActiveChannels succeeds the active count is zero, so most broadcasts expect no
 * answers and SendCommandEx rejects any non-empty channel list. File transfers wrap an FSPUTFILE
 * or FSGETFILE command around FR_TCP_YModem on the same stream, and the encryption calls forward
 * to one FR_Encryptor that GetPublicKey loads with the device key.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Diagnostics;



namespace ALLAVIK
{
    /// <summary>
    /// Keeps the connection and the per-command answer count in one unsynchronized object, so calls
    /// on one instance must not interleave: GetAnswer reads the count that the latest send stored.
    /// </summary>
    class FR_TCP_Client : TcpClient, IHandle
    {
        /// <summary>
        /// Message from FR_ErrorTable for the most recent failure; successful calls never reset it,
        /// so it may still describe an older error.
        /// </summary>
        public string Error { get; set; }
        

        /// <summary>
        /// First word of the command part of the last command sent through SendCommand or
        /// SendCommandEx; here it is only used to choose the answer count.
        /// </summary>
        private string lastCmd;
        /// <summary>
        /// Number of answer blocks the last command will produce, read by GetAnswer and RunProject.
        /// When it is 0, GetAnswer returns at once with an empty answer.
        /// </summary>
        private int lastCmdInvolvedCh;
        /// <summary>
        /// Count of active channels found by GetActiveChannels; zero until that call succeeds.
        /// </summary>
        private int activeCh = 0;

        /// <summary>
        /// Holds the device public key and the dynamic-memory encryption session; created with the
        /// client and disposed only by CloseCommunication.
        /// </summary>
        private FR_Encryptor encryptor;

        public FR_TCP_Client() : base()
        {
            encryptor = new FR_Encryptor();
        }

        /// <summary>
        /// Sends a command whose header the caller has already written, then parses that header
        /// back to set the answer count. Returns RET_OK once the bytes are written; it reads
        /// nothing, so GetAnswer must follow to collect the reply.
        /// </summary>
        public ALLAVIK_ERRORS SendCommand(string command)
        {
            NetworkStream ns;
            try
            {
                ns = this.GetStream();
            }
            catch (InvalidOperationException)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND);
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
            }

            // Dropping waiting bytes here means the next read starts with this command's answer,
            // not a late line from an earlier one.
            this.Flush(ns);    // make sure no leftovers

            // If the stream cannot be written, nothing is sent and the answer count stays as it
            // was.
            if (ns.CanWrite)
            {
                byte[] buffer = Encoding.UTF8.GetBytes(command + "\n");
                try
                {
                    ns.Write(buffer, 0, buffer.Length);
                }
                catch (IOException)
                {
                    Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER);
                    return ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER;
                }
                catch (Exception)
                {
                    Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER);
                    return ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER;
                }

                // Runs only after a successful write, so a failed send leaves the encryption
                // session untouched.
                this.HandleDynMemStateFromCommand(command);
                // Splitting on the header characters gives one field for "#CMD args" and two for
                // "#3*CMD args" or "#5|CMD args"; any other field count changes neither lastCmd
                // nor lastCmdInvolvedCh.
                string[] cmdFields = command.Split(new string[] { "#", "*", "|" }, StringSplitOptions.RemoveEmptyEntries);
                switch (cmdFields.Length)
                {
                    case 1:     // broadcast command
                        lastCmd = cmdFields[0].Split(' ')[0];
                        // File transfers answer once, the listed commands bring one answer beyond
                        // the active channels, and every other broadcast expects one per active
                        // channel. Example: with activeCh 4, "#SHA256" waits for 5 blocks and
                        // "#RUN x" for 4.
                        if (lastCmd.Equals("FSPUTFILE") || lastCmd.Equals("FSGETFILE"))
                            lastCmdInvolvedCh = 1;
                        else if(lastCmd.Equals("SGETERR") || lastCmd.Equals("CLRERR") || lastCmd.Equals("SETLOGLEVEL") || lastCmd.Equals("GETLOGLEVEL") ||
                            lastCmd.Equals("SHA256") || lastCmd.Equals("RSTENGSTATUS") || lastCmd.Equals("FRBREADCRC"))
                            lastCmdInvolvedCh = activeCh + 1;
                        else
                            lastCmdInvolvedCh = activeCh;
                        break;
                    case 2:     // single or multiple command
                        if (command.Contains("*"))
                        {
                            // A "*" header names exactly one channel, so one answer; when both "*"
                            // and "|" appear, this branch wins.
                            lastCmdInvolvedCh = 1;
                            lastCmd = cmdFields[1].Split(' ')[0];
                        }
                        else if (command.Contains("|"))
                        {
                            // The text before "|" must be an unsigned decimal; otherwise
                            // ulong.Parse throws after the bytes were already sent, and the
                            // exception leaves this method.
                            ulong chList = ulong.Parse(cmdFields[0]);
                            lastCmd = cmdFields[1].Split(' ')[0];
                            if (lastCmd.Equals("FSPUTFILE") || lastCmd.Equals("FSGETFILE"))
                                lastCmdInvolvedCh = 1;
                            else
                            {
                                // Counts the set bits of the mask, one answer per selected
                                // channel. Example: mask 5 (binary 101) loops three times and
                                // gives 2; mask 0 runs once and gives 0.
                                lastCmdInvolvedCh = 0;
                                do
                                {
                                    if ((chList & 0x01) == 0x01)
                                        lastCmdInvolvedCh++;
                                    chList >>= 1;
                                }
                                while (chList != 0);
                            }
                        }
                        break;
                }

                return ALLAVIK_ERRORS.RET_OK;
            }

            // Reached only when the stream is not writable.
            Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND);
            return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
        }

        /// <summary>
        /// Builds the header from a channel list: one channel becomes "#N*", a list as long as
        /// activeCh becomes the broadcast "#", anything else a "#MASK|" bitmask. The answer count
        /// is then set directly rather than parsed back from the header.
        /// </summary>
        public ALLAVIK_ERRORS SendCommandEx(string command, int[] channels)
        {
            NetworkStream ns;
            try
            {
                ns = this.GetStream();
            }
            catch (InvalidOperationException)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND);
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
            }
            // Rejects lists longer than the active count, so while activeCh is still zero every
            // non-empty list fails.
            if (channels.Length > activeCh)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND);
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
            }

            string header, full_command;
            // The broadcast choice looks only at the list length, not at which channels are in it.
            if (channels.Length == 1)
                header = "#" + channels[0] + "*";
            else if (channels.Length == activeCh)
                header = "#";
            else
            {
                long channelList = 0;
                foreach (int ch in channels)
                {
                    // Channel 55 is refused in the bitmask form; it is still accepted as the sole
                    // channel of a "#55*" header.
                    if (ch == 55)
                    {
                        Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND);
                        return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
                    }
                    // Subtraction binds tighter than the shift, so channel n sets bit n - 1.
                    // Example: channels {1, 3} give 1 | 4 = 5 and the header "#5|".
                    channelList |= (long)1 << ch - 1;
                }
                header = "#" + channelList + "|";
            }

            full_command = header + command;

            // Flushing after the header checks means a rejected list leaves waiting bytes in
            // place.
            Flush(ns);  // make sure no leftovers

            if (ns.CanWrite)
            {
                byte[] buffer = Encoding.UTF8.GetBytes(full_command + "\n");
                try
                {
                    ns.Write(buffer, 0, buffer.Length);
                }
                catch (IOException)
                {
                    Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER);
                    return ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER;
                }
                catch (Exception)
                {
                    Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER);
                    return ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER;
                }
            }
            else
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND);
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
            }

            // Gets the full command so ExtractCommandName can strip the header just built.
            this.HandleDynMemStateFromCommand(full_command);
            // As in SendCommand, only the first word names the command, and only a broadcast
            // header brings the extra answer.
            lastCmd = command.Split(' ')[0];
            // For a single-channel or bitmask header, one answer is expected per entry in
            // channels.
            if (header.Equals("#"))
                lastCmdInvolvedCh = (lastCmd.Equals("SGETERR") || lastCmd.Equals("CLRERR") || lastCmd.Equals("SETLOGLEVEL") || lastCmd.Equals("GETLOGLEVEL")
                || lastCmd.Equals("SHA256") || lastCmd.Equals("RSTENGSTATUS") || lastCmd.Equals("FRBREADCRC")) ? activeCh+1 : activeCh;
            else
                lastCmdInvolvedCh = channels.Length;

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Reads lastCmdInvolvedCh blocks and concatenates them into full_answer; timeout_ms covers
        /// all blocks together, not each one. A block ending in "!" still counts as an answer, so
        /// an error reply can come back with RET_OK here.
        /// </summary>
        public ALLAVIK_ERRORS GetAnswer(out string full_answer, int timeout_ms)
        {
            NetworkStream ns;
            int answersReceived = 0;
            // Copied once, so the count belongs to the last command sent before this call.
            int nAnswersToExpect = this.lastCmdInvolvedCh;
            int elapsed_time_tot = 0;
            int residual_time = timeout_ms;
            full_answer = string.Empty;
            try
            {
                ns = this.GetStream();
            }
            catch (Exception)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_ANSWER);
                return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;
            }


            if (ns.CanRead)
            {
                while (answersReceived < nAnswersToExpect)
                {
                    if (residual_time < 0)
                    {
                        Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT);
                        return ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT;
                    }
                    string answer;
                    int elapsed_time;
                    // Each call gets only the time still left and sleeps 10 ms between polls while
                    // no data is waiting.
                    ALLAVIK_ERRORS ret = this.Receive(ns, out answer, out elapsed_time, residual_time, 10);
                    // On failure Error keeps the message Receive set while the return code becomes
                    // RET_ERR_GET_ANSWER; blocks already read stay in full_answer.
                    if (ret != ALLAVIK_ERRORS.RET_OK) return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;

                    full_answer += answer;
                    answersReceived++;

                    elapsed_time_tot += elapsed_time;
                    // Example: timeout_ms 500 and blocks taking 120 and 300 ms leave 380 and then
                    // 80 ms for the next block.
                    residual_time = timeout_ms - elapsed_time_tot;
                }
            }
            else
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_ANSWER);
                return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;
            }
            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Uploads a local file: checks it exists and is not empty, opens it, announces it with
        /// FSPUTFILE, streams it through FR_TCP_YModem.FastSend, then waits up to 10 s for one
        /// answer block containing "&gt;".
        /// </summary>
        public ALLAVIK_ERRORS SendFile(string src_filename, string file_type, TransferProgressHandler progress)
        {
            FileInfo info;
            BinaryReader reader = null;
            NetworkStream ns;
            // Only the file name, without its directories, is sent to the device.
            string filename = Path.GetFileName(src_filename);

            try
            {
                info = new FileInfo(src_filename);
                if (!info.Exists)
                {
                    Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_FILE_NOT_FOUND);
                    return ALLAVIK_ERRORS.RET_ERR_FILE_NOT_FOUND;
                }
                else if (info.Length == 0)
                {
                    Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_EMPTY_FILE);
                    return ALLAVIK_ERRORS.RET_ERR_EMPTY_FILE;
                }

            }
            catch (ArgumentException)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_SOURCE_PATH);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_SOURCE_PATH;
            }
            catch (PathTooLongException)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_SOURCE_PATH);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_SOURCE_PATH;
            }

            try
            {
                // FileShare.None denies other opens of the file during the transfer; every return
                // path after a successful open closes the reader.
                reader = new BinaryReader(File.Open(src_filename, FileMode.Open, FileAccess.Read, FileShare.None));
                ns = this.GetStream();
            }
            catch (Exception)
            {
                reader?.Close();
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_FILE_OPEN);
                return ALLAVIK_ERRORS.RET_ERR_FILE_OPEN;
            }

            // Has one header field, so SendCommand treats it as a broadcast and, because the
            // command is FSPUTFILE, expects exactly one answer.
            string sendCmd = "#FSPUTFILE " + file_type + " " + filename;
            
            if (this.SendCommand(sendCmd) != ALLAVIK_ERRORS.RET_OK)
            {
                reader.Close();
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
            }

            // Uses the same NetworkStream that carried the command; no answer is read between the
            // command and the transfer.
            if (FR_TCP_YModem.FastSend(ns, reader, filename, progress) != ALLAVIK_ERRORS.RET_OK)
            {
                reader.Close();
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_FILE);
                return ALLAVIK_ERRORS.RET_ERR_SEND_FILE;
            }
            reader.Close();

            string ans;
            if (this.GetAnswer(out ans, 10000) != ALLAVIK_ERRORS.RET_OK) return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;

            // A ">" anywhere in the answer counts as success.
            if (ans.Contains(">")) return ALLAVIK_ERRORS.RET_OK;

            Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_FILE);
            return ALLAVIK_ERRORS.RET_ERR_SEND_FILE;
        }

        /// <summary>
        /// Downloads a device file into dst_path under the same name: creates the local file, sends
        /// FSGETFILE, waits 500 ms, receives through FR_TCP_YModem.FastGet, then needs a "&gt;"
        /// answer within 500 ms.
        /// </summary>
        public ALLAVIK_ERRORS GetFile(string src_filename, string dst_path, string file_type, TransferProgressHandler progress)
        {
            BinaryWriter writer = null;
            NetworkStream ns;

            try
            {
                // FileMode.Create truncates an existing file of that name before the device is
                // asked anything, and the file stays on disk whatever a later step returns.
                writer = new BinaryWriter(File.Open(Path.Combine(dst_path, src_filename), FileMode.Create, FileAccess.Write, FileShare.None));
                ns = this.GetStream();
            }
            catch (DirectoryNotFoundException)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_DEST_PATH);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_DEST_PATH;
            }
            catch (Exception)
            {
                writer?.Close();
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_FILE_OPEN);
                return ALLAVIK_ERRORS.RET_ERR_FILE_OPEN;
            }

            string sendCmd = "#FSGETFILE " + file_type + " " + src_filename;

            if (this.SendCommand(sendCmd) != ALLAVIK_ERRORS.RET_OK)
            {
                writer.Close();
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
            }
            
            // sleeping to be sure the device is ready to relay the file
            System.Threading.Thread.Sleep(500);

            if (FR_TCP_YModem.FastGet(ns, writer, progress) != ALLAVIK_ERRORS.RET_OK)
            {
                writer.Close();
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_FILE);
                return ALLAVIK_ERRORS.RET_ERR_GET_FILE;
            }
            writer.Close();

            string ans;
            if (this.GetAnswer(out ans, 500) != ALLAVIK_ERRORS.RET_OK) return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;

            if (ans.Contains(">")) return ALLAVIK_ERRORS.RET_OK;

            Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_FILE);
            return ALLAVIK_ERRORS.RET_ERR_GET_FILE;
        }

        /// <summary>
        /// Sends a command to AMPlus port 1 to 8 as a single-channel command on channel 55 + port,
        /// so one answer is expected. Example: port 3 gives "#58*" + command.
        /// </summary>
        public ALLAVIK_ERRORS SendCommandToAMPlus(int amplusPort, string command)
        {
            if (amplusPort < 1 || amplusPort > 8)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_AMPLUS_PORT);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_AMPLUS_PORT;
            }

            int ch_amplus = 55 + amplusPort;

            string sendCmd = "#" + ch_amplus + "*" + command;

            return this.SendCommand(sendCmd);
        }


        /// <summary>
        /// Same flow as SendFile, but FSPUTFILE is addressed with a bitmask header; SendCommand
        /// still expects one answer because of its FSPUTFILE rule.
        /// </summary>
        public ALLAVIK_ERRORS SendFileToAMPlus(string src_filename, string file_type, int amplusPort, TransferProgressHandler progress)
        {
            FileInfo info;
            BinaryReader reader = null;
            NetworkStream ns;
            string filename = Path.GetFileName(src_filename);

            if (amplusPort < 1 || amplusPort > 8)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_AMPLUS_PORT);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_AMPLUS_PORT;
            }

            try
            {
                info = new FileInfo(src_filename);
                if (!info.Exists)
                {
                    Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_FILE_NOT_FOUND);
                    return ALLAVIK_ERRORS.RET_ERR_FILE_NOT_FOUND;
                }
                else if (info.Length == 0)
                {
                    Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_EMPTY_FILE);
                    return ALLAVIK_ERRORS.RET_ERR_EMPTY_FILE;
                }

            }
            catch (ArgumentException)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_SOURCE_PATH);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_SOURCE_PATH;
            }
            catch (PathTooLongException)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_SOURCE_PATH);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_SOURCE_PATH;
            }

            try
            {
                reader = new BinaryReader(File.Open(src_filename, FileMode.Open, FileAccess.Read, FileShare.None));
                ns = this.GetStream();
            }
            catch (Exception)
            {
                reader?.Close();
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_FILE_OPEN);
                return ALLAVIK_ERRORS.RET_ERR_FILE_OPEN;
            }

            int ch_amplus = 55 + amplusPort;
            // Operator precedence makes this (1 << (ch_amplus - 1)) | (1 << 54): the port's
            // channel bit plus a fixed bit 54. Example: port 1 gives channel 56, bits 55 and 54,
            // and the header "#54043195528445952|".
            long channelList = (long)1 << ch_amplus - 1 | 0x0040000000000000;

            string sendCmd = "#" + channelList + "|FSPUTFILE " + file_type + " " + filename;

            if (this.SendCommand(sendCmd) != ALLAVIK_ERRORS.RET_OK)
            {
                reader.Close();
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
            }

            if (FR_TCP_YModem.FastSend(ns, reader, filename, progress) != ALLAVIK_ERRORS.RET_OK)
            {
                reader.Close();
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_FILE);
                return ALLAVIK_ERRORS.RET_ERR_SEND_FILE;
            }
            reader.Close();

            string ans;
            if (this.GetAnswer(out ans, 10000) != ALLAVIK_ERRORS.RET_OK) return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;

            if (ans.Contains(">")) return ALLAVIK_ERRORS.RET_OK;

            Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_FILE);
            return ALLAVIK_ERRORS.RET_ERR_SEND_FILE;
        }

        /// <summary>
        /// Download counterpart of SendFileToAMPlus, with the same steps and timeouts as GetFile.
        /// The port is checked before the local file is created, so an invalid port leaves dst_path
        /// untouched.
        /// </summary>
        public ALLAVIK_ERRORS GetFileFromAMPlus(string src_filename, string dst_path, string file_type, int amplusPort, TransferProgressHandler progress)
        {
            if (amplusPort < 1 || amplusPort > 8)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_AMPLUS_PORT);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_AMPLUS_PORT;
            }

            BinaryWriter writer = null;
            NetworkStream ns;

            try
            {
                writer = new BinaryWriter(File.Open(Path.Combine(dst_path, src_filename), FileMode.Create, FileAccess.Write, FileShare.None));
                ns = this.GetStream();
            }
            catch (DirectoryNotFoundException)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_DEST_PATH);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_DEST_PATH;
            }
            catch (Exception)
            {
                writer?.Close();
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_FILE_OPEN);
                return ALLAVIK_ERRORS.RET_ERR_FILE_OPEN;
            }

            int ch_amplus = 55 + amplusPort;
            long channelList = (long)1 << ch_amplus - 1 | 0x0040000000000000;

            string sendCmd = "#" + channelList + "|FSGETFILE " + file_type + " " + src_filename;

            if (this.SendCommand(sendCmd) != ALLAVIK_ERRORS.RET_OK)
            {
                writer.Close();
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
            }

            // sleeping to be sure the device is ready to relay the file
            System.Threading.Thread.Sleep(500);

            if (FR_TCP_YModem.FastGet(ns, writer, progress) != ALLAVIK_ERRORS.RET_OK)
            {
                writer.Close();
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_FILE);
                return ALLAVIK_ERRORS.RET_ERR_GET_FILE;
            }
            writer.Close();

            string ans;
            if (this.GetAnswer(out ans, 500) != ALLAVIK_ERRORS.RET_OK) return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;

            if (ans.Contains(">")) return ALLAVIK_ERRORS.RET_OK;

            Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_FILE);
            return ALLAVIK_ERRORS.RET_ERR_GET_FILE;
        }

        /// <summary>
        /// Starts a project and reports progress: builds the RUN header like SendCommandEx, lets
        /// SendCommand derive the answer count from it, then reads that many blocks and hands each
        /// block's channel number to the callback. Unlike SendCommandEx it neither compares the
        /// list with activeCh nor refuses channel 55.
        /// </summary>
        public ALLAVIK_ERRORS RunProject(string project_name, int[] channels, int timeout_ms, ProjectExecutionHandler callback)
        {
            NetworkStream ns;
            try
            {
                ns = this.GetStream();
            }
            catch (Exception)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_ANSWER);
                return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;
            }

            string run_cmd;
            // A list as long as activeCh becomes "#RUN", for which SendCommand expects activeCh
            // answers because RUN is not among its extra-answer commands.
            if (channels.Length == 1)
                run_cmd = "#" + channels[0] + "*RUN " + project_name;
            else if (channels.Length == activeCh)
                run_cmd = "#RUN " + project_name;
            else
            {
                long channelList = 0;
                for (int i = 0; i < channels.Length; i++)
                {
                    // Channel n sets bit n - 1 of a 64-bit mask, as in SendCommandEx, so gateway
                    // channels fit and a repeated channel sets its bit once.
                    channelList |= (long)1 << (channels[i] - 1);
                }
                run_cmd = "#" + channelList + "|RUN " + project_name;
            }

            // The answer count is set inside SendCommand from run_cmd's header: one for "#N*",
            // activeCh for "#RUN", and the mask's bit count for "#MASK|".
            if (this.SendCommand(run_cmd) != ALLAVIK_ERRORS.RET_OK)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND);
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
            }

            int answersReceived = 0;
            int nAnswersToExpect = this.lastCmdInvolvedCh;
            int elapsed_time_tot = 0;
            int residual_time = timeout_ms;
            for (; answersReceived < nAnswersToExpect; answersReceived++)
            {
                if (residual_time < 0)
                {
                    Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT);
                    return ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT;
                }
                string device_ans;
                int elapsed_time;
                // Polls every 100 ms; the shared time budget shrinks as in GetAnswer, and block
                // text is used only for the callback, never returned.
                ALLAVIK_ERRORS ret = this.Receive(ns, out device_ans, out elapsed_time, residual_time, 100);
                if (ret != ALLAVIK_ERRORS.RET_OK)
                {
                    Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_ANSWER);
                    return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;
                }

                // Without a callback the blocks are still read, so the method still waits for
                // every expected answer.
                if (callback != null && callback.GetInvocationList().Length > 0)
                {
                    bool done = device_ans.Contains(">");
                    int ch;
                    // The channel comes from the block's first two characters; every block has at
                    // least two (a character and the newline), and a block whose prefix doesn't
                    // parse is counted but not reported. done is true when the block contains ">".
                    if (int.TryParse(device_ans.Substring(0, 2), out ch))
                    {
                        callback(ch, done);
                    }
                }

                elapsed_time_tot += elapsed_time;
                residual_time = timeout_ms - elapsed_time_tot;
            }
            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Sends GETENGSTATUS on channel 55 and counts active channels from the reply into
        /// activeCh. It writes directly, without Flush and without touching lastCmd or
        /// lastCmdInvolvedCh, and reads one block with a 500 ms limit and 5 ms polling.
        /// </summary>
        public ALLAVIK_ERRORS GetActiveChannels()
        {
            NetworkStream ns;
            try
            {
                ns = this.GetStream();
            }
            catch (InvalidOperationException)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND);
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
            }

            if (ns.CanWrite)
            {
                // Terminated with "\r\n", unlike the "\n" that SendCommand appends.
                byte[] buffer = Encoding.UTF8.GetBytes("#55*GETENGSTATUS\r\n");
                try
                {
                    ns.Write(buffer, 0, buffer.Length);
                }
                catch (IOException)
                {
                    Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER);
                    return ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER;
                }
                catch (Exception)
                {
                    Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER);
                    return ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER;
                }
            }
            else
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND);
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
            }

            if (ns.CanRead)
            {
                string answer;
                int elapsed_time;
                if (this.Receive(ns, out answer, out elapsed_time, 500, 5) != ALLAVIK_ERRORS.RET_OK)
                {
                    Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_BUFFER);
                    return ALLAVIK_ERRORS.RET_ERR_GET_BUFFER;
                }

                // A "!" anywhere means an error reply; activeCh then keeps its previous value.
                if (answer.Contains("!"))
                {
                    Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_ANSWER);
                    return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;
                }
                else
                {
                    // Drops the first 3 and last 6 characters, so the answer must be at least 9
                    // characters long. Example: a 20-character answer keeps characters 3 through
                    // 13.
                    answer = answer.Substring(3, answer.Length - 3 - 6);

                    activeCh = 0;
                    // Every character other than "-" counts as one active channel. Example: a kept
                    // text of "xx-x--" gives activeCh 3.
                    for (int i = 0; i < answer.Length; i++)
                    {
                        if (answer[i] != '-')
                            activeCh++;
                    }
                }
            }
            else
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_ANSWER);
                return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;
            }

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Reads byte by byte until a line whose character directly before the newline is "&gt;" or
        /// "!"; earlier lines are appended to answer too and reading goes on. timeout_ms is checked
        /// only between polls, so a delay_ms sleep can push the wait past it. elapsed_ms is set
        /// only on success.
        /// </summary>
        private ALLAVIK_ERRORS Receive(NetworkStream stream, out string answer, out int elapsed_ms, int timeout_ms, int delay_ms)
        {
            Stopwatch sw = new Stopwatch();
            byte[] catchBytes = new byte[4096];
            int catchIndex = 0;
            answer = string.Empty;
            elapsed_ms = 0;

            sw.Start();
            try
            {
                while (true)
                {
                    if (sw.ElapsedMilliseconds > timeout_ms)
                    {
                        Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT);
                        return ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT;
                    }

                    if (stream.DataAvailable)
                    {
                        int newByte = stream.ReadByte();
                        // -1 means the peer closed the stream; it is reported as a timeout, as is
                        // any exception caught below.
                        if (newByte == -1)
                        {
                            Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT);
                            return ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT;
                        }

                        catchBytes[catchIndex] = (byte)newByte;
                        // A newline at index 0 is an empty line and is skipped: the index does not
                        // advance, so the next byte overwrites it.
                        if (newByte == 0x0A)
                        {
                            if (catchIndex > 0)
                            {
                                // Includes the newline, so each kept line ends with "\n". Example:
                                // receiving "a\n" then "b>\n" returns "a\nb>\n".
                                answer += Encoding.UTF8.GetString(catchBytes, 0, catchIndex + 1);
                                if (catchBytes[catchIndex - 1] == 0x3E || catchBytes[catchIndex - 1] == 0x21)   // wait a "terminated" or "error" character
                                    break;
                                else
                                    catchIndex = 0; // skip "heartbeat" characters of custom callbacks execution
                            }
                        }
                        else
                            catchIndex++;
                    }
                    else
                    {
                        Thread.Sleep(delay_ms);
                    }
                }
            }
            catch (Exception)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT);
                return ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT;
            }

            elapsed_ms = (int)sw.ElapsedMilliseconds;
            sw.Stop();

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Encrypts one buffer with the device key, refusing while encryptor.PublicKey equals
        /// string.Empty; GetPublicKey is the call here that sets it. Any encryptor failure is
        /// reported as RET_ERR_ENCRYPT_INVALID_DATA, whatever code it returned.
        /// </summary>
        public ALLAVIK_ERRORS EncryptData(byte[] input, out byte[] output, out byte[] header)
        {
            output = null;
            header = null;
            if (this.encryptor.PublicKey.Equals(string.Empty))
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_ENCRYPT_MISSING_PUBLIC_KEY);
                return ALLAVIK_ERRORS.RET_ERR_ENCRYPT_MISSING_PUBLIC_KEY;
            }

            ALLAVIK_ERRORS ret = encryptor.Encrypt(input, out output, out header);
            if (ret != ALLAVIK_ERRORS.RET_OK)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_ENCRYPT_INVALID_DATA);
                return ALLAVIK_ERRORS.RET_ERR_ENCRYPT_INVALID_DATA;
            }
            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Begins a dynamic-memory encryption session and returns its header; unlike EncryptData,
        /// it passes the encryptor's own error code through.
        /// </summary>
        public ALLAVIK_ERRORS DynMemBeginEncryption(out byte[] header)
        {
            header = null;
            if (this.encryptor.PublicKey.Equals(string.Empty))
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_ENCRYPT_MISSING_PUBLIC_KEY);
                return ALLAVIK_ERRORS.RET_ERR_ENCRYPT_MISSING_PUBLIC_KEY;
            }

            ALLAVIK_ERRORS ret = encryptor.BeginDynMemSession(out header);
            if (ret != ALLAVIK_ERRORS.RET_OK)
            {
                Error = FR_ErrorTable.SetError(ret);
                return ret;
            }
            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Forwards to encryptor.EncryptDynMem and reports its code; no public-key check is made
        /// here.
        /// </summary>
        public ALLAVIK_ERRORS DynMemEncryptData(byte[] input, out byte[] output)
        {
            ALLAVIK_ERRORS ret = encryptor.EncryptDynMem(input, out output);
            if (ret != ALLAVIK_ERRORS.RET_OK)
            {
                Error = FR_ErrorTable.SetError(ret);
                return ret;
            }
            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Sending DYNMEMCLEARHEADER or DYNMEMSETHEADER through SendCommand or SendCommandEx also
        /// resets the session.
        /// </summary>
        public ALLAVIK_ERRORS DynMemResetEncryption()
        {
            ALLAVIK_ERRORS ret = encryptor.ResetDynMemSession();
            if (ret != ALLAVIK_ERRORS.RET_OK)
            {
                Error = FR_ErrorTable.SetError(ret);
                return ret;
            }
            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Requests the key as a single-channel command on channel 55, so GetAnswer waits for one
        /// block for up to 500 ms.
        /// </summary>
        public ALLAVIK_ERRORS GetPublicKey()
        {
            if (this.SendCommand("#55*GETPUBKEY") != ALLAVIK_ERRORS.RET_OK)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND);
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
            }

            string rx_buffer;
            if (this.GetAnswer(out rx_buffer, 500) != ALLAVIK_ERRORS.RET_OK)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_ANSWER);
                return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;
            }

            // The reply must end with "55|>\n"; the key is the 624 characters after the first
            // three, and a shorter reply is caught as a retrieval error.
            if (rx_buffer.EndsWith("55|>\n"))
            {
                try
                {
                    encryptor.PublicKey = rx_buffer.Substring(3, 624);
                }
                catch (ArgumentOutOfRangeException)
                {
                    Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_PUBLIC_KEY_RETRIEVAL);
                    return ALLAVIK_ERRORS.RET_ERR_GET_PUBLIC_KEY_RETRIEVAL;
                }

                // The key text stays stored in PublicKey even when this import fails.
                if (encryptor.ImportPublicKey(encryptor.PublicKey) != ALLAVIK_ERRORS.RET_OK)
                {
                    Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_PUBLIC_KEY_RETRIEVAL);
                    return ALLAVIK_ERRORS.RET_ERR_GET_PUBLIC_KEY_RETRIEVAL;
                }
            }
            else
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_PUBLIC_KEY_RETRIEVAL);
                return ALLAVIK_ERRORS.RET_ERR_GET_PUBLIC_KEY_RETRIEVAL;
            }
            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Closes the socket before disposing the encryptor and always returns RET_OK.
        /// </summary>
        public ALLAVIK_ERRORS CloseCommunication()
        {
            this.Close();
            this.encryptor.Dispose();
            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Discards only bytes already received and does not wait, so an answer still in transit
        /// can arrive after it.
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

        /// <summary>
        /// Resets the dynamic-memory session when the sent command is DYNMEMCLEARHEADER or
        /// DYNMEMSETHEADER; the reset's result code is ignored.
        /// </summary>
        private void HandleDynMemStateFromCommand(string command)
        {
            string commandName = ExtractCommandName(command);
            if (commandName.Equals("DYNMEMCLEARHEADER") || commandName.Equals("DYNMEMSETHEADER"))
            {
                this.encryptor.ResetDynMemSession();
            }
        }

        /// <summary>
        /// Returns the upper-cased command word: strips one leading "#", drops the header up to the
        /// first "*" or "|", then cuts at the first space. Example: "#12|dynmemsetheader x" gives
        /// "DYNMEMSETHEADER"; null gives an empty string.
        /// </summary>
        private static string ExtractCommandName(string command)
        {
            string normalizedCommand = (command ?? string.Empty).Trim();
            if (normalizedCommand.StartsWith("#"))
            {
                normalizedCommand = normalizedCommand.Substring(1);
            }

            int singleIndex = normalizedCommand.IndexOf('*');
            int multipleIndex = normalizedCommand.IndexOf('|');
            int commandStart = -1;

            if (singleIndex >= 0 && multipleIndex >= 0)
            {
                commandStart = Math.Min(singleIndex, multipleIndex);
            }
            else if (singleIndex >= 0)
            {
                commandStart = singleIndex;
            }
            else if (multipleIndex >= 0)
            {
                commandStart = multipleIndex;
            }

            // A delimiter in last position is not cut, so "#5*" yields "5*".
            if (commandStart >= 0 && commandStart + 1 < normalizedCommand.Length)
            {
                normalizedCommand = normalizedCommand.Substring(commandStart + 1);
            }

            int spaceIndex = normalizedCommand.IndexOf(' ');
            if (spaceIndex >= 0)
            {
                normalizedCommand = normalizedCommand.Substring(0, spaceIndex);
            }

            return normalizedCommand.Trim().ToUpperInvariant();
        }
        
        /// <summary>
        /// Returns only the remote IP address, without the port, or null when there is no socket,
        /// no endpoint, a non-IP endpoint, or any exception.
        /// </summary>
        public string GetRemoteEndpoint()
        {
            try
            {
                if (Client == null || Client.RemoteEndPoint == null)
                {
                    return null;
                }

                System.Net.IPEndPoint endpoint = Client.RemoteEndPoint as System.Net.IPEndPoint;
                return endpoint?.Address.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
