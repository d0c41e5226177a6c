using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;

namespace ALLAVIK
{
  /// <summary>
  /// Serial-port host. The last command sent decides how many prompt-terminated answers GetAnswer
  /// and RunProject wait for.
  /// </summary>
  internal class FR_USB_Host : SerialPort, IHandle
  {
    public string Error { get; set; }

    public FR_USB_Host(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits) : 
      base(portName, baudRate, parity, dataBits, stopBits)
    {
      encryptor = new FR_Encryptor();
    }

    /// <summary>
    /// Sends a command to all active channels.
    /// </summary>
    /// <param name="command">The command to send.</param>
    /// <returns>ALLAVIK_ERRORS.RET_OK if writing to the upper stream succeeds, else ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER or ALLAVIK_ERRORS.RET_ERR_CHANNEL_CLOSED.</returns>
    public ALLAVIK_ERRORS SendCommand(string command)
    {
      try
      {
        // [i]. Flushes out-of-scope data
        Flush();

        // [ii]. Write on the underlying serial port
        Write(command + "\n");
      }
      catch (TimeoutException)
      {
        Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER);
        return ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER;
      }
      catch (InvalidOperationException)
      {
        Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_CHANNEL_CLOSED);
        return ALLAVIK_ERRORS.RET_ERR_CHANNEL_CLOSED;
      }

      // [iii]. Parse command
      var commandParameters = command.Split(new[] { "#", "*", "|" }, StringSplitOptions.RemoveEmptyEntries);
      switch (commandParameters.Length)
      {
        case 1:
          {
            // Only the first word names the command. Its arguments do not affect the answer count.
            lastCmd = commandParameters[0].Split(' ')[0];
            // [iii].i. Check for single channel commands
            if (lastCmd.Equals("YMPUTFILE") || lastCmd.Equals("YMGETFILE"))
              lastCmdInvolvedCh = 1;
            // [iii].ii. Check for commands that include channel 55
            else if (lastCmd.Equals("SGETERR") || lastCmd.Equals("CLRERR") || lastCmd.Equals("SETLOGLEVEL") ||
                     lastCmd.Equals("GETLOGLEVEL") || lastCmd.Equals("SHA256") || lastCmd.Equals("RSTENGSTATUS") || lastCmd.Equals("FRBREADCRC"))
              lastCmdInvolvedCh = activeCh + 1;
            // [iii].iii. All other commands
            else
              lastCmdInvolvedCh = activeCh;
            break;
          }

        case 2:
          {
            // [iii].iv. Check for single channel command with answer on to STDOUT
            if (command.Contains("*"))
            {
              lastCmdInvolvedCh = 1;
              lastCmd = commandParameters[1].Split(' ')[0];
            }
            // [iii].v. Check for multiple channels command
            else if (command.Contains("|"))
            {
              // The mask is decimal text. Each set bit is one channel that will answer.
              UInt32 param = UInt32.Parse(commandParameters[0]);
              lastCmdInvolvedCh = 0;
              do
              {
                if ((param & 1) == 1) lastCmdInvolvedCh++;
              } while ((param >>= 1) != 0);

              lastCmd = commandParameters[1].Split(' ')[0];
            }
            break;
          }
      }

      return ALLAVIK_ERRORS.RET_OK;
    }

    /// <summary>
    /// Sends a command on specific channel.
    /// </summary>
    /// <param name="command">The command to send.</param>
    /// <param name="channels">The channels to send command.</param>
    /// <returns>ALLAVIK_ERRORS.RET_OK if command is sent to underling stream else ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND</returns>
    public ALLAVIK_ERRORS SendCommandEx(string command, int[] channels)
    {
      // More channels than are active cannot be addressed.
      if (channels.Length > activeCh)
      {
        Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND);
        return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
      }

      string channelsToCall;
      if (channels.Length == 1)
      {
        // A single channel uses the "#n*" form, which SendCommand counts as one answer.
        channelsToCall = "#" + channels[0] + "*";
      }
      else if (channels.Length == activeCh)
      {
        // Addressing every active channel uses the bare "#" broadcast form.
        channelsToCall = "#";
      }
      else
      {
        var channelMask = 0u;
        foreach (var ch in channels)
        {
          // Channel 55 cannot be part of a mask, because the mask holds channels 1 to 32.
          if (ch == 55) // This is our fake channel number for all cases
          {
            Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND);
            return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
          }
          // Example: channels {1, 3} give 1 | 4 = 5, sent as "#5|". A repeated channel sets its
          // bit once.
          channelMask |= 1u << (ch - 1);
        }

        channelsToCall = "#" + channelMask + "|";
      }

      string newCommand = channelsToCall + command;

      try
      {
        // [i]. Flushes out-of-scope data
        Flush();

        // [ii]. Write on the underlying serial port
        Write(newCommand + "\n");
      }
      catch (TimeoutException)
      {
        Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER);
        return ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER;
      }
      catch (InvalidOperationException)
      {
        Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_CHANNEL_CLOSED);
        return ALLAVIK_ERRORS.RET_ERR_CHANNEL_CLOSED;
      }

      // As in SendCommand, only the first word names the command, and only the "#" broadcast
      // form brings channel 55's answer.
      lastCmd = command.Split(' ')[0];
      if (channelsToCall.Equals("#"))
        lastCmdInvolvedCh = lastCmd.Equals("SGETERR") || lastCmd.Equals("CLRERR") || 
                            lastCmd.Equals("SETLOGLEVEL") || lastCmd.Equals("GETLOGLEVEL") || 
                            lastCmd.Equals("SHA256") || lastCmd.Equals("RSTENGSTATUS") || lastCmd.Equals("FRBREADCRC") ? activeCh + 1 : activeCh;
      else
        lastCmdInvolvedCh = channels.Length;

      return ALLAVIK_ERRORS.RET_OK;
    }

    /// <summary>
    /// Retrieves the answer of a command based on command timeout.
    /// </summary>
    /// <param name="full_answer">The answer of the command.</param>
    /// <param name="timeout_ms">The total time allowed for all involved channels to answer.</param>
    /// <returns>ALLAVIK_ERRORS.RET_OK if answer is received within timeout else ALLAVIK_ERRORS.RET_ERR_GET_ANSWER.</returns>
    public ALLAVIK_ERRORS GetAnswer(out string full_answer, int timeout_ms)
    {
      var sw = new Stopwatch();
      var remainingTimeoutBudget = timeout_ms;
      var idx = 0;
      var chInvolved = lastCmdInvolvedCh;

      full_answer = string.Empty;
      sw.Start();
      while (idx < chInvolved)
      {
        // The budget is shared by all answering channels. Each one gets only the time the earlier
        // ones left over.
        if (remainingTimeoutBudget < 0)
        {
          Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT);
          return ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT;
        }

        // [i]. Set timeout
        ReadTimeout = remainingTimeoutBudget;

        // [ii]. Receive data until command prompt detection or timeout
        if (Receive(out var partial_answer) != ALLAVIK_ERRORS.RET_OK)
          return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;

        full_answer += partial_answer;

        // [iii]. Decrease timeout and go for the next channel
        remainingTimeoutBudget = timeout_ms - (int) sw.ElapsedMilliseconds;
        idx++;
      }

      sw.Stop();
      return ALLAVIK_ERRORS.RET_OK;
    }

    public ALLAVIK_ERRORS SendFile(string src_filename, string file_type, TransferProgressHandler progress)
    {
      FileInfo fileInfo;
      try
      {
        fileInfo = new FileInfo(src_filename);
        if (!fileInfo.Exists)
        {
          Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_FILE_NOT_FOUND);
          return ALLAVIK_ERRORS.RET_ERR_FILE_NOT_FOUND;
        }

        if (fileInfo.Length == 0)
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

      FileStream sourceFileStream;
      try
      {
        sourceFileStream = File.Open(src_filename, FileMode.Open, FileAccess.Read, FileShare.None);
      }
      catch (Exception)
      {
        Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_FILE_OPEN);
        return ALLAVIK_ERRORS.RET_ERR_FILE_OPEN;
      }

      var command = "#YMPUTFILE " + file_type + " " + Path.GetFileName(src_filename);

      if (SendCommand(command) != ALLAVIK_ERRORS.RET_OK)
      {
        sourceFileStream.Dispose();
        // Failures before the transfer starts return without setting Error, leaving whatever Error
        // held before.
        return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
      }
      
      using (var binaryReader = new BinaryReader(sourceFileStream))
      {
        if (FR_USB_YModem.Send(this, binaryReader, Path.GetFileName(src_filename), progress) != ALLAVIK_ERRORS.RET_OK)
        {
          sourceFileStream.Dispose();
          Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_FILE);
          return ALLAVIK_ERRORS.RET_ERR_SEND_FILE;
        }
      }
      sourceFileStream.Dispose();

      // Retrieve final answer
      if (GetAnswer(out var answer, 500) != ALLAVIK_ERRORS.RET_OK)
        return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;

      // A final line ending in '>' is the prompt that marks success. A '!' reports an error from
      // the device.
      if (answer.Contains(">"))
        return ALLAVIK_ERRORS.RET_OK;
      if (answer.Contains("!"))
      {
        Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_FILE);
        return ALLAVIK_ERRORS.RET_ERR_SEND_FILE;
      }

      Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_FILE);
      return ALLAVIK_ERRORS.RET_ERR_SEND_FILE;
    }

    /// <summary>
    /// Receives and saves a file via YModem protocol.
    /// </summary>
    /// <param name="src_filename">The file to receive</param>
    /// <param name="dst_path">The path to save the file</param>
    /// <param name="file_type">The file type to receive</param>
    /// <param name="progress">A callback function to monitor the file receiving progress</param>
    /// <returns>ALLAVIK_ERRORS.RET_OK if file transfer completes else an error code</returns>
    public ALLAVIK_ERRORS GetFile(string src_filename, string dst_path, string file_type, TransferProgressHandler progress)
    {
      FileStream fileStream;
      try
      {
        fileStream = File.Open(Path.Combine(dst_path, src_filename), FileMode.Create, FileAccess.Write,
          FileShare.None);
      }
      catch (DirectoryNotFoundException)
      {
        return ALLAVIK_ERRORS.RET_ERR_INVALID_DEST_PATH;
      }
      catch (Exception)
      {
        return ALLAVIK_ERRORS.RET_ERR_FILE_OPEN;
      }

      // [i]. Send command
      var command = "#YMGETFILE " + file_type + " " + src_filename;

      if (SendCommand(command) != ALLAVIK_ERRORS.RET_OK)
      {
        fileStream.Dispose();
        return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
      }

      // [ii]. Receive file using YModem
      using (var binaryWriter = new BinaryWriter(fileStream))
      {
        if (FR_USB_YModem.Get(this, binaryWriter, progress) != ALLAVIK_ERRORS.RET_OK)
        {
          fileStream.Dispose();
          Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_FILE);
          return ALLAVIK_ERRORS.RET_ERR_GET_FILE;
        }
      }
      fileStream.Dispose();

      // [iii]. Check a final answer
      if (GetAnswer(out var answer, 500) != ALLAVIK_ERRORS.RET_OK)
        return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;

      if (answer.Contains(">"))
        return ALLAVIK_ERRORS.RET_OK;
      if (answer.Contains("!"))
      {
        Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_FILE);
        return ALLAVIK_ERRORS.RET_ERR_GET_FILE;
      }

      Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_FILE);
      return ALLAVIK_ERRORS.RET_ERR_GET_FILE;
    }

    /// <summary>
    /// Retrieves the active channels of a PelreNix system
    /// </summary>
    /// <returns>ALLAVIK_ERRORS.RET_OK if report parsing succeeds else an error code.</returns>
    public ALLAVIK_ERRORS GetActiveChannels()
    {
      try
      {
        // Channel 55 is addressed directly, and only one answer is read, without the
        // involved-channel count.
        Write("#55*GETENGSTATUS\r\n");
      }
      catch (TimeoutException)
      {
        Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER);
        return ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER;
      }
      catch (InvalidOperationException)
      {
        Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_CHANNEL_CLOSED);
        return ALLAVIK_ERRORS.RET_ERR_CHANNEL_CLOSED;
      }

      ReadTimeout = 500;
      if (Receive(out var full_answer) != ALLAVIK_ERRORS.RET_OK)
        return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;
     
      if (full_answer.Contains("!"))
      {
        Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_ANSWER);
        return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;
      }

      // Convert answer to proper channel state data
      full_answer = full_answer.Substring(3, full_answer.Length - 9);
      // The count replaces the one of an earlier call.
      activeCh = 0;
      for (var i = 0; i < full_answer.Length; i++)
      {
        if (full_answer[i] != '-') activeCh++;
      }

      return ALLAVIK_ERRORS.RET_OK;
    }

    public ALLAVIK_ERRORS RunProject(string project_name, int[] target_channels, int timeout_ms, ProjectExecutionHandler callback)
    {
      var sw = new Stopwatch();
      string channelsToCall;
      var remainingTimeoutBudget = timeout_ms;
      var ch_to_involve = 0;
      if (target_channels.Length == 1)
      {
        channelsToCall = "#" + target_channels[0] + "*RUN " + project_name;
      }
      else if (target_channels.Length == activeCh)
      {
        channelsToCall = "#RUN " + project_name;
      }
      else
      {
        uint channelMask = 0;
        for(var i = 0; i < target_channels.Length; i++)
          channelMask |= (uint) 1 << (target_channels[i] - 1);

        channelsToCall = "#" + channelMask + "|RUN " + project_name;
      }

      if (SendCommand(channelsToCall) != ALLAVIK_ERRORS.RET_OK)
        return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;

      ch_to_involve = lastCmdInvolvedCh;

      // [iii]. Run and gather report
      sw.Start();
      while (ch_to_involve > 0)
      {
        if (remainingTimeoutBudget < 0)
        {
          Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT);
          return ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT;
        }

        // [i]. Set timeout
        ReadTimeout = remainingTimeoutBudget;

        // [ii]. Receive data until command prompt detection or timeout
        if (Receive(out var partial_answer) != ALLAVIK_ERRORS.RET_OK)
          return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;
        remainingTimeoutBudget = timeout_ms - (int)sw.ElapsedMilliseconds;
        ch_to_involve--;

        // Without a callback the answers are still read, so the port is drained of every expected
        // reply.
        if (callback == null || callback.GetInvocationList().Length <= 0) continue;

        // The flag is true when the answer ended with the '>' prompt, not with '!'.
        var success = partial_answer.Contains(">");
        // The first two characters of an answer carry the channel number. A channel number that
        // does not parse means the callback is skipped.
        if (int.TryParse(partial_answer.Substring(0, 2), out var chn))
          callback.Invoke(chn, success);
      }

      sw.Stop();
      return ALLAVIK_ERRORS.RET_OK;
    }

    /// <summary>
    /// Retrieves a response from the PelreNix system.
    /// </summary>
    /// <param name="answer">The response.</param>
    /// <returns>ALLAVIK_ERRORS.RET_OK if system writes response to output.</returns>
    private ALLAVIK_ERRORS Receive(out string answer)
    {
      answer = string.Empty;
      string partialResult;

      do
      {
        try
        {
          // Reads whole lines until one ends with the '>' prompt or the '!' error marker.
          // ReadTimeout applies to each ReadLine call.
          partialResult = ReadLine();
          answer += partialResult + "\n";
        }
        catch (TimeoutException)
        {
          Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT);
          return ALLAVIK_ERRORS.RET_ERR_RECEIVE_TIMEOUT;
        }
        catch (InvalidOperationException)
        {
          Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_CHANNEL_CLOSED);
          return ALLAVIK_ERRORS.RET_ERR_CHANNEL_CLOSED;
        }
      } while (!partialResult.EndsWith(">") && !partialResult.EndsWith("!"));

      return ALLAVIK_ERRORS.RET_OK;
    }

    /// <summary>
    /// Closes the underlying serial port.
    /// </summary>
    /// <returns>ALLAVIK_ERRORS.RET_OK.</returns>
    public ALLAVIK_ERRORS CloseCommunication()
    {
      Close();

      encryptor.Dispose();

      return ALLAVIK_ERRORS.RET_OK;
    }
    #region Encryption
    /// <summary>
    /// Retrieves the public key from the PelreNix system.
    /// Once the public key is imported, the PelreNix is ready to encrypt data. 
    /// </summary>
    /// <returns>ALLAVIK_ERRORS.RET_OK if the public key is imported else an error code.</returns>
    public ALLAVIK_ERRORS GetPublicKey()
    {
      if (SendCommand("#55*GETPUBKEY") != ALLAVIK_ERRORS.RET_OK)
      {
        Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND);
        return ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND;
      }

      if (GetAnswer(out var answer, 500) != ALLAVIK_ERRORS.RET_OK)
      {
        Error = FR_ErrorTable.SetError(ALLAVIK_ERRORS.RET_ERR_GET_ANSWER);
        return ALLAVIK_ERRORS.RET_ERR_GET_ANSWER;
      }

      // A valid reply ends with channel 55's prompt line.
      if (answer.EndsWith("55|>" + '\n'))
      {
        try
        {
          // The key is taken as the 624 characters after the 3-character prefix. A shorter answer
          // throws and is reported as a retrieval failure.
          encryptor.PublicKey = answer.Substring(3, 624);
        }
        catch (ArgumentOutOfRangeException)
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
    /// Encrypts data with the public key that the PelreNix provides.
    /// </summary>
    /// <param name="input">The buffer to encrypt</param>
    /// <param name="output">The encrypted data</param>
    /// <param name="header">The header that accompanies the encrypted data</param>
    /// <returns>ALLAVIK_ERRORS.RET_OK if encryption succeeds else an error code.</returns>
    public ALLAVIK_ERRORS EncryptData(byte[] input, out byte[] output, out byte[] header)
    {
      output = null;
      header = null;

      // The check reads PublicKey before use, so encryption is refused until GetPublicKey has
      // stored a key.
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
    #endregion
    #region Auxiliaries
    /// <summary>
    /// Flushes the serial port receive buffer.
    /// </summary>
    private void Flush()
    {
      // This short timeout stays in effect after Flush returns. Callers that read afterwards set
      // their own ReadTimeout first.
      ReadTimeout = 10;
      // Discards every byte already buffered, so stale replies are not counted as answers to the
      // next command.
      while (BytesToRead > 0)
      {
        ReadChar();
      }
    }
    #endregion
    #region Private Fields
    private string lastCmd;
    private int lastCmdInvolvedCh;
    private int activeCh;
    private FR_Encryptor encryptor;
    #endregion
  }
}
