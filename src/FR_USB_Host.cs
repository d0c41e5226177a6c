using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace ALLAVIK
{
    /// <summary>
    /// The FR_USB_Host class wraps the functionality needed for communication with the FlexRay IC, which resides
    /// in an external device. The communication is established via a USB cable, which is assumed to be connected
    /// to the PC at which this application is running. Communication is implemented as a "SerialPort" object. 
    /// 
    /// The communication is based on a message-answer protocol, i.e. the product (DLL) sends a command to the external
    /// device (in order to retrieve or send data). Unless for the case of file transfers, it then expects to receive
    /// an answer from the other communication party, before sending the next command. The commands and answers are all
    /// encoded in ASCII format (done implicitly by the .NET framework). Please take notice, that commands are however
    /// concatenated with a "\n" terminating character.
    /// 
    /// In order for a command to be accepted by the external device, it first has to de characterized as a command, what
    /// is done by prefixing the command by a "#" character. Furhtermore, in order for the external device to know, to
    /// which AMPS channel (or channels) the command shall be directed to, it has to be prefixed with a channel descriptor.
    /// For communication with the Flexray IC, the channel field equals 55. By concatenating these prefixes, a full command
    /// expression looks like for example: "#55*GETENGSTATUS".
    /// 
    /// All commands are transmitted in clear-text, there only exception is YModem, where files and a header are encrypted
    /// before transmission, whereupon the encrypted header is also transmitted in cleartext.
    /// </summary>
    class FR_USB_Host : SerialPort, IHandle
    {
        private string lastCmd;
        private int lastCmdInvolvedCh;
        private int activeCh;
        private FR_Encryptor encryptor;

        /// <summary>
        /// public field encapsulating if/what error occured.
        /// </summary>
        public string Error
        { get; set; }

        /// <summary>
        /// Constructor of FR_USB_Host class.
        /// </summary>
        /// <param name="portName">Name of the USB serial port to open, e.g. "COM5"</param>
        /// <param name="baudRate">Baud rate to be used for the serial communication, e.g. 115200</param>
        /// <param name="parity">Desired parity for the communication</param>
        /// <param name="dataBits">Desired number of data bits</param>
        /// <param name="stopBits">Desired number of stop bits</param>
        public FR_USB_Host(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits) : base(portName, baudRate, parity, dataBits, stopBits)
        {
            encryptor = new FR_Encryptor();

            // ReadBufferSize can be set only while the port is closed; SerialPort throws
            // InvalidOperationException once it is open, so this belongs here, before Open.
            base.ReadBufferSize = 8 * 1024;
        }

        /// <summary>
        /// Public method to send a command to a single channel.
        /// </summary>
        /// <param name="command">Command to be sent</param>
        /// <returns>Enumerated ALLAVIK_ERRORS</returns>
        public ALLAVIK_ERRORS SendCommand(string command)
        {
            try
            {
                // Stale bytes are discarded first, so the replies counted by GetAnswer belong to
                // this command and not to an earlier one.
                Flush();
                // SerialPort.Write throws TimeoutException when WriteTimeout elapses and
                // InvalidOperationException when the port is not open, as Flush does then.
                base.Write(command + "\n");
            }
            catch (System.TimeoutException)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER);
                return ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER;
            }
            catch (System.InvalidOperationException)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_CHANNEL_CLOSED);
                return ALLAVIK_ERRORS.RET_ERR_CHANNEL_CLOSED;
            }

            // Runs only after the write succeeded, so a failed send leaves the encryption session
            // as it was.
            HandleDynMemStateFromCommand(command);

            // Splitting on '#', '*' and '|' with empty entries removed gives one part for a bare
            // "#CMD args" and two parts for "#55*CMD args" or "#5|CMD args". The count set below
            // is how many replies the next GetAnswer waits for. Any other part count, such as a
            // second '*' or '|' inside the arguments, leaves lastCmd and lastCmdInvolvedCh as the
            // previous command set them.
            var commandData = command.Split(new string[] { "#", "*", "|" }, StringSplitOptions.RemoveEmptyEntries);
            switch (commandData.Length)
            {
                case 1: //no channel descriptor: the command is directed to all active channels
                    lastCmd = commandData[0].Split(' ')[0];
                    // With no channel prefix the command goes to all active channels, so activeCh
                    // replies are expected, or activeCh + 1 for the listed commands; file
                    // transfers expect one. activeCh stays 0 until GetActiveChannels has run.
                    if (lastCmd.Equals("YMPUTFILE") || lastCmd.Equals("YMGETFILE"))
                        lastCmdInvolvedCh = 1;
                    else if (lastCmd.Equals("SGETERR") || lastCmd.Equals("CLRERR") || lastCmd.Equals("SETLOGLEVEL") || lastCmd.Equals("GETLOGLEVEL") || lastCmd.Equals("SHA256") || lastCmd.Equals("RSTENGSTATUS") || lastCmd.Equals("FRBREADCRC"))
                        lastCmdInvolvedCh = activeCh + 1; //if a command like SGETERR was sent, the FlexRayBoard will only send one acknowledgement, not one per channel.
                    else
                        lastCmdInvolvedCh = activeCh;
                    break;

                case 2: //this should be the case which applies to almost all valid commands (e.g. something like "#55*GETENGSTATUS")
                    // A '*' prefix addresses exactly one channel, so one reply is expected
                    // whatever number precedes it.
                    if (command.Contains("*")) //unique identifier
                    {
                        lastCmdInvolvedCh = 1;
                        lastCmd = commandData[1].Split(' ')[0];
                    }
                    else if (command.Contains("|"))
                    {
                        // ulong because the gateway transfers build masks up to bit 62, for
                        // channel 63.
                        ulong mask = ulong.Parse(commandData[0]);
                        lastCmd = commandData[1].Split(' ')[0];
                        // A file transfer answers once, even when the mask names several channels,
                        // as in the two-bit gateway masks.
                        if (lastCmd.Equals("YMPUTFILE") || lastCmd.Equals("YMGETFILE"))
                            lastCmdInvolvedCh = 1;
                        else
                        {
                            // Each set bit in the mask is one addressed channel and one expected
                            // reply. Example: "#10|GETENGSTATUS" has 10 = binary 1010, two bits,
                            // so two replies are expected. A mask of 0 runs the loop once and
                            // counts no bits.
                            lastCmdInvolvedCh = 0;
                            do
                            {
                                if ((mask & 1) == 1)
                                    lastCmdInvolvedCh += 1;
                                mask >>= 1;
                            } while (mask > 0);
                        }
                    }
                    break;
            }

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Public method to send a command to a list of channels.
        /// </summary>
        /// <param name="command">Command to be sent</param>
        /// <param name="channels">Array of target channels</param>
        /// <returns>Enumerated ALLAVIK_ERRORS</returns>
        public ALLAVIK_ERRORS SendCommandEx(string command, int[] channels)
        {
            // More channels than are active cannot be addressed. While activeCh is still 0, every
            // non-empty list is refused.
            if (channels.Length > activeCh)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND);
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
            }

            string extendCommand;
            if (channels.Length == 1)
                extendCommand = "#" + channels[0].ToString() + "*";
            else if (channels.Length == activeCh)
                extendCommand = "#";
            else
            {
                long channelMask = 0;
                foreach (int ch in channels)
                {
                    // Channel 55 is refused only inside a mask; a single-entry list holding 55
                    // still goes out as "#55*".
                    if (ch == 55) //invalid channel number
                    {
                        Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND);
                        return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
                    }
                    // Channel n sets bit n-1. Example: {1, 3} gives 1 | 4 = 5, sent as
                    // "#5|command". Duplicate entries set the same bit once. A shift on a long
                    // uses only the low six bits of its count, so channels 1 to 64 map to distinct
                    // bits.
                    channelMask |= (1L << (ch - 1));
                }

                extendCommand = "#" + channelMask.ToString() + "|";
            }

            string fullCommand = extendCommand + command;

            try
            {
                Flush();
                base.Write(fullCommand + "\n");
            }
            catch (System.TimeoutException)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER);
                return ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER;
            }
            catch (System.InvalidOperationException)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_CHANNEL_CLOSED);
                return ALLAVIK_ERRORS.RET_ERR_CHANNEL_CLOSED;
            }

            HandleDynMemStateFromCommand(fullCommand);

            // As in SendCommand, lastCmd is the command's first word, and the activeCh + 1 case
            // applies only to the "#" broadcast header.
            lastCmd = command.Split(' ')[0];

            if (extendCommand.Equals("#"))
                lastCmdInvolvedCh = lastCmd.Equals("SGETERR") || lastCmd.Equals("CLRERR") || lastCmd.Equals("SETLOGLEVEL") || lastCmd.Equals("GETLOGLEVEL") || lastCmd.Equals("SHA256") || lastCmd.Equals("RSTENGSTATUS") || lastCmd.Equals("FRBREADCRC") ? activeCh + 1 : activeCh;
            else
                lastCmdInvolvedCh = channels.Length;

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Public method to retrieve an answer, after a command has been sent to the target channel(s).
        /// </summary>
        /// <param name="full_answer">Fetched answer</param>
        /// <param name="timeout_ms">Maximum time, the application shall wait for an answer before timing out</param>
        /// <returns>Enumerated ALLAVIK_ERRORS</returns>
        public ALLAVIK_ERRORS GetAnswer(out string full_answer, int timeout_ms)
        {
            Stopwatch watch = new Stopwatch();
            int currentTimeout = timeout_ms;
            int recCounter = 0;
            // Taken from the last SendCommand or SendCommandEx. If that count is 0, the loop is
            // skipped and an empty answer is returned as success.
            int iterationCount = lastCmdInvolvedCh;

            full_answer = string.Empty;

            watch.Start();

            while (recCounter < iterationCount)
            {
                // SerialPort.ReadTimeout accepts only zero, positive values or InfiniteTimeout
                // (-1), so a spent budget must be caught before the assignment; -1 would otherwise
                // wait forever.
                if (currentTimeout < 0)
                {
                    Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT);
                    return ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT;
                }

                base.ReadTimeout = currentTimeout;

                string tmpAnswer;
                if (Receive(out tmpAnswer) != ALLAVIK_ERRORS.RET_OK)
                    return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER; //error msg is already set

                // Replies are joined in arrival order. A reply closed by "!" still counts as
                // received, so callers must inspect the text.
                full_answer += tmpAnswer;

                // All replies share one budget. Example: timeout_ms 500 and a first reply after
                // 120 ms leave 380 ms for the next read. A single reply can still run past the
                // budget, because Receive applies the timeout to each line separately.
                currentTimeout = timeout_ms - ((int)watch.ElapsedMilliseconds);
                recCounter++;
            }

            watch.Stop();

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Public method to send a file to the external flexray device.
        /// </summary>
        /// <param name="src_filename">Filename with absolute path</param>
        /// <param name="file_type">File type, which shall be send (e.g. "CFG", "BIN", ...)</param>
        /// <returns>Enumerated ALLAVIK_ERRORS</returns>
        public ALLAVIK_ERRORS SendFile(string src_filename, string file_type, TransferProgressHandler progress)
        {
            FileInfo fi;
            try
            {
                fi = new FileInfo(src_filename);
                if (!fi.Exists)
                {
                    Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_FILE_NOT_FOUND);
                    return ALLAVIK_ERRORS.RET_ERR_FILE_NOT_FOUND;
                }
                if (fi.Length == 0)
                {
                    Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_EMPTY_FILE);
                    return ALLAVIK_ERRORS.RET_ERR_EMPTY_FILE;
                }
            }
            catch (System.ArgumentException) //already tested for "CurrentDirectory" as filename
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_SOURCE_PATH);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_SOURCE_PATH;
            }
            catch (System.IO.PathTooLongException)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_SOURCE_PATH);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_SOURCE_PATH;
            }

            FileStream sourceFileStream;
            try
            {
                // FileShare.None keeps other processes from opening the file while it is being
                // sent.
                sourceFileStream = File.Open(src_filename, FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (System.Exception)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_FILE_OPEN);
                return ALLAVIK_ERRORS.RET_ERR_FILE_OPEN;
            }

            // There is no channel prefix, but SendCommand still expects a single reply for
            // YMPUTFILE.
            string cmd = "#YMPUTFILE " + file_type + " " + Path.GetFileName(src_filename);

            if (SendCommand(cmd) != ALLAVIK_ERRORS.RET_OK)
            {
                sourceFileStream.Dispose();
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND; //error msg already set
            }

            // Disposing the BinaryReader also closes sourceFileStream; the later Dispose calls on
            // the closed FileStream do nothing.
            using (BinaryReader br = new BinaryReader(sourceFileStream))
            {
                if (FR_USB_YModem.Send(this, br, Path.GetFileName(src_filename), progress) != ALLAVIK_ERRORS.RET_OK)
                {
                    sourceFileStream.Dispose();
                    Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_FILE);
                    return ALLAVIK_ERRORS.RET_ERR_SEND_FILE;
                }
            }

            sourceFileStream.Dispose();

            //after the "actual" file transfer has finished, another two bytes will be sent. These are 0x0D, 0x0A, i.e. they will
            //help the target device to sync/parse the answer.
            string answer;
            // One reply, as recorded for YMPUTFILE, which must contain ">" to count as success.
            if (GetAnswer(out answer, 500) != ALLAVIK_ERRORS.RET_OK)
                return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER; //error msg already set

            if (answer.Contains(">"))
                return ALLAVIK_ERRORS.RET_OK;

            Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_FILE);
            return ALLAVIK_ERRORS.RET_ERR_SEND_FILE;
        }

        /// <summary>
        /// Public method to retrieve a file from the external flexray device.
        /// </summary>
        /// <param name="src_filename">Filename as given in FlexRayBoards file system</param>
        /// <param name="dst_path">Destination path (case directory) on the host system</param>
        /// <param name="file_type">File type, which shall be retrieved (e.g. "CFG", "BIN", ...)</param>
        /// <returns>Enumerated ALLAVIK_ERRORS</returns>
        public ALLAVIK_ERRORS GetFile(string src_filename, string dst_path, string file_type, TransferProgressHandler progress)
        {
            FileStream fileStream;
            try
            {
                // FileMode.Create truncates an existing file of that name before anything is
                // received. After a failed transfer, the file keeps whatever had been written.
                fileStream = File.Open(Path.Combine(dst_path, src_filename), FileMode.Create, FileAccess.Write, FileShare.None);
            }
            catch (System.IO.DirectoryNotFoundException)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_DEST_PATH);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_DEST_PATH;
            }
            catch (System.Exception)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_FILE_OPEN);
                return ALLAVIK_ERRORS.RET_ERR_FILE_OPEN;
            }

            string cmd = "#YMGETFILE " + file_type + " " + src_filename;

            if (SendCommand(cmd) != ALLAVIK_ERRORS.RET_OK)
            {
                fileStream.Dispose();
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND; //error msg already set
            }

            using (BinaryWriter bw = new BinaryWriter(fileStream))
            {
                if (FR_USB_YModem.Get(this, bw, progress) != ALLAVIK_ERRORS.RET_OK)
                {
                    fileStream.Dispose();
                    Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_FILE);
                    return ALLAVIK_ERRORS.RET_ERR_GET_FILE;
                }
            }

            fileStream.Dispose();

            string answer;
            if (GetAnswer(out answer, 500) != ALLAVIK_ERRORS.RET_OK)
                return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER; //error msg already set

            if (answer.Contains(">"))
                return ALLAVIK_ERRORS.RET_OK;

            Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_FILE);
            return ALLAVIK_ERRORS.RET_ERR_GET_FILE;
        }

        /// <summary>
        /// Public method to send a command to an AMPiX-A or AMPiX-XE/XT connected to the AMPlus. The connection between AMPlus and AMPiX-A or
        /// AMPiX-XE/XT shall be sufficient through the network.
        /// </summary>
        /// <param name="amplusPort">Port number of the AMPlus, which is the gateway between this PC and the AMPiX-Axxx/AMPiX-XE/XT</param>
        /// <param name="command">Command to send to the so identified AMPiX-A or AMPiX-XE/XT</param>
        /// <returns></returns>
        public ALLAVIK_ERRORS SendCommandToAMPlus(int amplusPort, string command)
        {
            if (amplusPort < 1 || amplusPort > 8)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_AMPLUS_PORT);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_AMPLUS_PORT;
            }

            // Gateway ports 1 to 8 map to channels 56 to 63.
            int channel = 55 + amplusPort;
            string cmd = "#" + channel.ToString() + "*" + command;

            return SendCommand(cmd);
        }

        /// <summary>
        /// Public method to send a file to an AMPiX-A or AMPiX-XE/XT connected to the AMPlus. The connection between AMPlus and AMPiX-A or
        /// AMPiX-XE/XT shall be sufficient through the network.
        /// </summary>
        /// <param name="src_filename">Full filename of the source file</param>
        /// <param name="file_type">Type of the file</param>
        /// <param name="amplusPort">Port number of the AMPlus, which is the gateway between this PC and the AMPiX-Axxx/AMPiX-XE/XT</param>
        /// <param name="progress">Transfer progress handler for the file transfer</param>
        /// <returns></returns>
        public ALLAVIK_ERRORS SendFileToAMPlus(string src_filename, string file_type, int amplusPort, TransferProgressHandler progress)
        {
            if (amplusPort < 1 || amplusPort > 8)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_AMPLUS_PORT);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_AMPLUS_PORT;
            }

            FileInfo fi;
            try
            {
                fi = new FileInfo(src_filename);
                if (!fi.Exists)
                {
                    Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_FILE_NOT_FOUND);
                    return ALLAVIK_ERRORS.RET_ERR_FILE_NOT_FOUND;
                }
                if (fi.Length == 0)
                {
                    Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_EMPTY_FILE);
                    return ALLAVIK_ERRORS.RET_ERR_EMPTY_FILE;
                }
            }
            catch (System.ArgumentException) //already tested for "CurrentDirectory" as filename
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_SOURCE_PATH);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_SOURCE_PATH;
            }
            catch (System.IO.PathTooLongException)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_SOURCE_PATH);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_SOURCE_PATH;
            }

            FileStream sourceFileStream;
            try
            {
                sourceFileStream = File.Open(src_filename, FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (System.Exception)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_FILE_OPEN);
                return ALLAVIK_ERRORS.RET_ERR_FILE_OPEN;
            }

            int channel = 55 + amplusPort;
            // The mask addresses both the gateway port's channel and channel 55. Example: port 1
            // is channel 56, so bits 55 and 54 are set: 36028797018963968 + 18014398509481984 =
            // 54043195528445952. Port 8 reaches bit 62, which is still positive in a long.
            long channelMask = (1L << (channel - 1)) | (1L << (55 - 1));
            string cmd = "#" + channelMask.ToString() + "|YMPUTFILE " + file_type + " " + Path.GetFileName(src_filename);

            // Although two bits are set, SendCommand expects one reply for YMPUTFILE, and the
            // final GetAnswer relies on that count.
            if (SendCommand(cmd) != ALLAVIK_ERRORS.RET_OK)
            {
                sourceFileStream.Dispose();
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND; //error msg already set
            }

            using (BinaryReader br = new BinaryReader(sourceFileStream))
            {
                if (FR_USB_YModem.Send(this, br, Path.GetFileName(src_filename), progress) != ALLAVIK_ERRORS.RET_OK)
                {
                    sourceFileStream.Dispose();
                    Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_FILE);
                    return ALLAVIK_ERRORS.RET_ERR_SEND_FILE;
                }
            }

            sourceFileStream.Dispose();

            //after the "actual" file transfer has finished, another two bytes will be sent. These are 0x0D, 0x0A, i.e. they will
            //help the target device to sync/parse the answer.
            string answer;
            if (GetAnswer(out answer, 500) != ALLAVIK_ERRORS.RET_OK)
                return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER; //error msg already set

            if (answer.Contains(">"))
                return ALLAVIK_ERRORS.RET_OK;

            Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_FILE);
            return ALLAVIK_ERRORS.RET_ERR_SEND_FILE;
        }

        /// <summary>
        /// Public method to retrieve a file from an AMPiX-A or AMPiX-XE/XT connected to the AMPlus. The connection between AMPlus and AMPiX-A or
        /// AMPiX-XE/XT shall be sufficient through the network.
        /// </summary>
        /// <param name="src_filename">Full filename of the file, which shall be retrieved from the AMPiX, as integrated into the AMPiX file system.</param>
        /// <param name="dst_path">Path on the PC, into which the file shall be stored</param>
        /// <param name="file_type">Type of the file</param>
        /// <param name="amplusPort">Port number of the AMPlus, which is the gateway between this PC and the AMPiX-Axxx/AMPiX-XE/XT</param>
        /// <param name="progress">Transfer progress handler for the file transfer</param>
        /// <returns></returns>
        public ALLAVIK_ERRORS GetFileFromAMPlus(string src_filename, string dst_path, string file_type, int amplusPort, TransferProgressHandler progress)
        {
            if (amplusPort < 1 || amplusPort > 8)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_AMPLUS_PORT);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_AMPLUS_PORT;
            }

            FileStream fileStream;
            try
            {
                fileStream = File.Open(Path.Combine(dst_path, src_filename), FileMode.Create, FileAccess.Write, FileShare.None);
            }
            catch (System.IO.DirectoryNotFoundException)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_INVALID_DEST_PATH);
                return ALLAVIK_ERRORS.RET_ERR_INVALID_DEST_PATH;
            }
            catch (System.Exception)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_FILE_OPEN);
                return ALLAVIK_ERRORS.RET_ERR_FILE_OPEN;
            }

            int channel = 55 + amplusPort;
            // Same two-channel mask as for sending; YMGETFILE likewise expects one reply.
            long channelMask = (1L << (channel - 1)) | (1L << (55 - 1));
            string cmd = "#" + channelMask.ToString() + "|YMGETFILE " + file_type + " " + src_filename;

            if (SendCommand(cmd) != ALLAVIK_ERRORS.RET_OK)
            {
                fileStream.Dispose();
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND; //error msg already set
            }

            using (BinaryWriter bw = new BinaryWriter(fileStream))
            {
                if (FR_USB_YModem.Get(this, bw, progress) != ALLAVIK_ERRORS.RET_OK)
                {
                    fileStream.Dispose();
                    Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_FILE);
                    return ALLAVIK_ERRORS.RET_ERR_GET_FILE;
                }
            }

            fileStream.Dispose();

            string answer;
            if (GetAnswer(out answer, 500) != ALLAVIK_ERRORS.RET_OK)
                return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER; //error msg already set

            if (answer.Contains(">"))
                return ALLAVIK_ERRORS.RET_OK;

            Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_FILE);
            return ALLAVIK_ERRORS.RET_ERR_GET_FILE;
        }

        /// <summary>
        /// Public method to determine, which channels are active in the external device, i.e. connected and able to respond
        /// to commands send to them.
        /// </summary>
        /// <returns>Enumerated ALLAVIK_ERRORS</returns>
        public ALLAVIK_ERRORS GetActiveChannels()
        {
            try
            {
                // A bare line end, then a pause, so the device ends any partial input and its
                // output arrives before Flush discards it.
                base.Write(Environment.NewLine);
                Thread.Sleep(100);

                Flush();
                // Written directly with "\r\n" rather than through SendCommand, so lastCmd and
                // lastCmdInvolvedCh are not changed.
                base.Write("#55*GETENGSTATUS\r\n");
            }
            catch (System.TimeoutException)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER);
                return ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER;
            }
            catch (System.InvalidOperationException)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_CHANNEL_CLOSED);
                return ALLAVIK_ERRORS.RET_ERR_CHANNEL_CLOSED;
            }

            base.ReadTimeout = 500;

            string answer;
            if (Receive(out answer) != ALLAVIK_ERRORS.RET_OK)
                return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER; //error msg already set

            // A reply carrying "!" or lacking "55" is treated as failure.
            if (answer.Contains("!") || !answer.Contains("55"))
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_ANSWER);
                return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;
            }

            try
            {
                // Drops the three-character "55|" prefix and the last six characters. A reply
                // shorter than nine characters gives a negative length and lands in the catch.
                // Every remaining character other than '-' counts as one active channel.
                answer = answer.Substring(3, answer.Length - 9); //answer format: "55|--X-X-------------|>\n"
            }
            catch (System.ArgumentOutOfRangeException)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_ANSWER);
                return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;
            }

            // The count replaces the one of an earlier call.
            activeCh = 0;
            for (int i = 0; i < answer.Length; i++)
            {
                if (answer[i] != '-')
                    activeCh++;
            }

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Public method to run a project on an/several target channel(s).
        /// </summary>
        /// <param name="project_name">Name of the project to run (on external device)</param>
        /// <param name="target_channels">Channels on which the project shall be run</param>
        /// <param name="timeout_ms">Maximum time to wait for an answer before timing out (msec)</param>
        /// <param name="callback">Method implementing ProjectExecutionHandler interface</param>
        /// <returns>Enumerated ALLAVIK_ERRORS</returns>
        public ALLAVIK_ERRORS RunProject(string project_name, int[] target_channels, int timeout_ms, ProjectExecutionHandler callback)
        {
            Stopwatch watch = new Stopwatch();
            int currentTimeout = timeout_ms;
            int recCounter = 0;

            string cmd;
            if (target_channels.Length == 1)
                cmd = "#" + target_channels[0].ToString() + "*RUN " + project_name;
            else if (target_channels.Length == activeCh)
                cmd = "#RUN " + project_name;
            else
            {
                // Same layout as SendCommandEx, channel n at bit n-1 of a long, so channels 1 to 64
                // are distinct. Example: {2, 3} gives 2 | 4 = 6, sent as "#6|RUN name". A repeated
                // channel sets its bit once.
                long cmdBitMask = 0;
                for (int i = 0; i < target_channels.Length; i++)
                    cmdBitMask |= 1L << (target_channels[i] - 1);

                cmd = "#" + cmdBitMask.ToString() + "|RUN " + project_name;
            }

            if (SendCommand(cmd) != ALLAVIK_ERRORS.RET_OK)
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND; //error msg already set

            // The reply count comes from the parse in SendCommand: one for '*', the bit count for
            // a mask, activeCh for a broadcast.
            int iterationCount = lastCmdInvolvedCh;

            watch.Start();

            while (recCounter < iterationCount)
            {
                if (currentTimeout < 0)
                {
                    Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT);
                    return ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT;
                }

                base.ReadTimeout = currentTimeout;

                string answer;
                if (Receive(out answer) != ALLAVIK_ERRORS.RET_OK)
                    return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER; //error msg is already set

                currentTimeout = timeout_ms - ((int)watch.ElapsedMilliseconds);
                recCounter++;

                if (callback != null && callback.GetInvocationList().Length > 0)
                {
                    // A reply closed by "!" rather than containing ">" is reported as false.
                    bool success = answer.Contains(">");
                    int ch;
                    // The reporting channel is read from the first two characters of each reply. A
                    // reply that does not start with two digits is counted but not reported.
                    // Receive always returns at least a marker plus "\n", so Substring cannot
                    // throw here.
                    if (int.TryParse(answer.Substring(0, 2), out ch))
                        callback(ch, success);
                }
            }

            watch.Stop();

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Private method, which is implicitly called by the interally called "GetAnswer" method
        /// </summary>
        /// <param name="answer">Fetched (and concatenated, if multiline) answer</param>
        /// <returns>Enumerated ALLAVIK_ERRORS</returns>
        private ALLAVIK_ERRORS Receive(out string answer)
        {
            answer = string.Empty;
            string tmpAnswer;
            // Reads whole lines until one ends with ">" or "!", the two markers that close a
            // reply; earlier lines belong to the same reply. ReadLine strips SerialPort.NewLine,
            // "\n" by default, and "\n" is put back, so the answer always ends with it.
            do
            {
                try
                {
                    // Each ReadLine gets the full ReadTimeout, so a reply of several lines can
                    // take several times that long.
                    tmpAnswer = base.ReadLine();
                    answer += (tmpAnswer + "\n");
                }
                catch (System.TimeoutException)
                {
                    Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT);
                    return ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT;
                }
                catch (System.InvalidOperationException)
                {
                    Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_CHANNEL_CLOSED);
                    return ALLAVIK_ERRORS.RET_ERR_CHANNEL_CLOSED;
                }
            } while (!tmpAnswer.EndsWith(">") && !tmpAnswer.EndsWith("!"));

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Public method which closes communication to the external device.
        /// </summary>
        /// <returns></returns>
        public ALLAVIK_ERRORS CloseCommunication()
        {
            // The port is closed before the encryptor is disposed; the encryptor is created only
            // in the constructor.
            base.Close();
            encryptor.Dispose();
            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Method which retrieves published public RSA key of the external device and imports it into encryption subsystem.
        /// </summary>
        /// <returns>Enumerated ALLAVIK_ERRORS</returns>
        public ALLAVIK_ERRORS GetPublicKey()
        {
            // The '*' prefix addresses one channel, so GetAnswer waits for one reply.
            if (SendCommand("#55*GETPUBKEY") != ALLAVIK_ERRORS.RET_OK)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND);
                return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
            }

            string answer;
            if (GetAnswer(out answer, 500) != ALLAVIK_ERRORS.RET_OK)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_ANSWER);
                return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;
            }

            // Only an answer ending in "55|>\n" carries the key.
            if (answer.EndsWith("55|>\n"))
            {
                try
                {
                    // The key text is exactly 624 characters after the three-character "55|"
                    // prefix. A shorter answer throws and is reported as a retrieval failure.
                    encryptor.PublicKey = answer.Substring(3, 624);
                }
                catch (System.ArgumentOutOfRangeException)
                {
                    Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_PUBLIC_KEY_RETRIEVAL);
                    return ALLAVIK_ERRORS.RET_ERR_GET_PUBLIC_KEY_RETRIEVAL;
                }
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
        /// Method to encrypt data. A public key must have been previously retrieved.
        /// </summary>
        /// <param name="input">Raw input data</param>
        /// <param name="output">Encrypted output data</param>
        /// <returns>Enumerated ALLAVIK_ERRORS</returns>
        public ALLAVIK_ERRORS EncryptData(byte[] input, out byte[] output, out byte[] header)
        {
            output = null;
            header = null;

            if (encryptor.PublicKey.Equals(string.Empty))
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_ENCRYPT_MISSING_PUBLIC_KEY);
                return ALLAVIK_ERRORS.RET_ERR_ENCRYPT_MISSING_PUBLIC_KEY;
            }

            if (encryptor.Encrypt(input, out output, out header) != ALLAVIK_ERRORS.RET_OK)
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_ENCRYPT_INVALID_DATA);
                return ALLAVIK_ERRORS.RET_ERR_ENCRYPT_INVALID_DATA;
            }
            
            return ALLAVIK_ERRORS.RET_OK;
        }

        public ALLAVIK_ERRORS DynMemBeginEncryption(out byte[] header)
        {
            header = null;

            if (encryptor.PublicKey.Equals(string.Empty))
            {
                Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_ENCRYPT_MISSING_PUBLIC_KEY);
                return ALLAVIK_ERRORS.RET_ERR_ENCRYPT_MISSING_PUBLIC_KEY;
            }

            // Errors from the encryptor are recorded and returned unchanged.
            ALLAVIK_ERRORS result = encryptor.BeginDynMemSession(out header);
            if (result != ALLAVIK_ERRORS.RET_OK)
            {
                Error = FR_ErrorTable.SetError(result);
                return result;
            }

            return ALLAVIK_ERRORS.RET_OK;
        }

        public ALLAVIK_ERRORS DynMemEncryptData(byte[] input, out byte[] output)
        {
            ALLAVIK_ERRORS result = encryptor.EncryptDynMem(input, out output);
            if (result != ALLAVIK_ERRORS.RET_OK)
            {
                Error = FR_ErrorTable.SetError(result);
                return result;
            }

            return ALLAVIK_ERRORS.RET_OK;
        }

        public ALLAVIK_ERRORS DynMemResetEncryption()
        {
            ALLAVIK_ERRORS result = encryptor.ResetDynMemSession();
            if (result != ALLAVIK_ERRORS.RET_OK)
            {
                Error = FR_ErrorTable.SetError(result);
                return result;
            }

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Method to flush all data, which is buffered by the serial port; mainly to be used to remove stale messages. Bytes are
        /// read and discarded as long as the serial input buffer holds data.
        /// </summary>
        private void Flush()
        {
            // ReadTimeout is left at 10 ms afterwards; every reader in this class sets its own
            // timeout before reading.
            base.ReadTimeout = 10;

            while (base.BytesToRead > 0)
            {
                // ReadChar consumes a whole character, which may be more than one byte, so the
                // loop runs until BytesToRead reports nothing left.
                base.ReadChar();
            }
        }

        /// <summary>
        /// Sending DYNMEMCLEARHEADER or DYNMEMSETHEADER through either send method drops the
        /// encryptor's dyn-mem session, whatever the channel prefix or letter case. The result of
        /// the reset is not checked here.
        /// </summary>
        private void HandleDynMemStateFromCommand(string command)
        {
            string normalizedCommand = ExtractCommandName(command);

            if (normalizedCommand.Equals("DYNMEMCLEARHEADER") ||
                normalizedCommand.Equals("DYNMEMSETHEADER"))
            {
                encryptor.ResetDynMemSession();
            }
        }

        /// <summary>
        /// Reduces a command line to its upper-cased name. Examples: "#55*dynmemsetheader x" gives
        /// "DYNMEMSETHEADER", and "#5|DynMemClearHeader" gives "DYNMEMCLEARHEADER". A name without
        /// a prefix passes through, and null gives an empty string.
        /// </summary>
        private static string ExtractCommandName(string command)
        {
            string normalizedCommand = (command ?? string.Empty).Trim();
            if (normalizedCommand.StartsWith("#"))
                normalizedCommand = normalizedCommand.Substring(1);

            int splitIndex = normalizedCommand.IndexOf('*');
            int maskIndex = normalizedCommand.IndexOf('|');
            int prefixEnd = -1;

            // The prefix ends at whichever of '*' or '|' comes first.
            if (splitIndex >= 0 && maskIndex >= 0)
                prefixEnd = Math.Min(splitIndex, maskIndex);
            else if (splitIndex >= 0)
                prefixEnd = splitIndex;
            else if (maskIndex >= 0)
                prefixEnd = maskIndex;

            // A separator in the last position keeps the prefix, so "#55*" yields "55*".
            if (prefixEnd >= 0 && prefixEnd + 1 < normalizedCommand.Length)
                normalizedCommand = normalizedCommand.Substring(prefixEnd + 1);

            int spaceIndex = normalizedCommand.IndexOf(' ');
            if (spaceIndex >= 0)
                normalizedCommand = normalizedCommand.Substring(0, spaceIndex);

            return normalizedCommand.Trim().ToUpperInvariant();
        }

        public string GetRemoteEndpoint()
        {
            // Host mode represents a local USB link, so no network peer endpoint exists.
            return null;
        }
    }
}
