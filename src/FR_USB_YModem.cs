using System;
using System.IO;
using System.Text;

namespace ALLAVIK
{
  /// <summary>
  /// Standard YModem over the serial link of FR_USB_Host: 1024-byte blocks, CRC-16, a timeout on
  /// every wait and a bounded number of retries. FR_TCP_YModem is its counterpart on LAN.
  /// </summary>
  internal static class FR_USB_YModem
  {
    private const byte SOH = 0x01;
    private const byte STX = 0x02;
    private const byte EOT = 0x04;
    private const byte ACK = 0x06;
    private const byte NAK = 0x15;
    private const byte CAN = 0x18;
    private const byte CRC_REQUEST = (byte) 'C';

    /// <summary>
    /// How often a block or a request is tried before the transfer is given up.
    /// </summary>
    private const int MAX_RETRIES = 10;

    /// <summary>
    /// Wait for one handshake byte.
    /// </summary>
    private const int BYTE_TIMEOUT_MS = 3000;

    /// <summary>
    /// Wait for the rest of a block once its first byte is in: 1028 bytes take 4.3 s at 2400 baud.
    /// </summary>
    private const int BLOCK_TIMEOUT_MS = 10000;

    /// <summary>
    /// Sends the data of a binary reader to the programmer, which is the receiver.
    /// </summary>
    /// <param name="port">The serial link to write the data to.</param>
    /// <param name="binaryReader">The reader that provides the data to send.</param>
    /// <param name="fileName">The name of the file sent, carried in block 0.</param>
    /// <param name="progress">A callback function to monitor the send progress.</param>
    /// <returns>ALLAVIK_ERRORS.RET_OK if the transfer completes else an error code.</returns>
    public static ALLAVIK_ERRORS Send(FR_USB_Host port, BinaryReader binaryReader, string fileName,
      TransferProgressHandler progress)
    {
      var streamLength = binaryReader.BaseStream.Length;
      var streamPosition = (long) 0;
      var lastProgressStep = 0;

      // The receiver opens with 'C', asking for CRC-16 blocks.
      if (WaitFor(port, CRC_REQUEST) != ALLAVIK_ERRORS.RET_OK)
        return ALLAVIK_ERRORS.RET_ERR_GET_CHAR;

      // Block 0: file name, NUL, size in decimal, NUL, the rest zero.
      var header = new byte[128];
      var name = Encoding.UTF8.GetBytes(fileName);
      var size = Encoding.UTF8.GetBytes(streamLength.ToString());
      name.CopyTo(header, 0);
      size.CopyTo(header, name.Length + 1);
      if (SendBlock(port, 0, header) != ALLAVIK_ERRORS.RET_OK)
        return ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER;
      if (WaitFor(port, CRC_REQUEST) != ALLAVIK_ERRORS.RET_OK)
        return ALLAVIK_ERRORS.RET_ERR_GET_CHAR;

      var data = new byte[1024];
      var blockNumber = (byte) 0;
      while (streamPosition < streamLength)
      {
        var read = binaryReader.Read(data, 0, data.Length);
        if (read <= 0)
          return ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER;
        // The last block is filled up with 0x1A; the receiver keeps only the size of block 0.
        for (var i = read; i < data.Length; i++)
          data[i] = 0x1A;
        blockNumber++;
        if (SendBlock(port, blockNumber, data) != ALLAVIK_ERRORS.RET_OK)
          return ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER;
        streamPosition += read;

        var progressStep = (int) (streamPosition * 100 / streamLength);
        if (progressStep <= lastProgressStep) continue;
        lastProgressStep = progressStep;
        progress?.Invoke(lastProgressStep);
      }

      // EOT is sent again until the receiver ACKs it (it NAKs the first one), then the receiver
      // asks with 'C' for the closing all-zero block 0.
      var ended = false;
      for (var retry = 0; retry < MAX_RETRIES && !ended; retry++)
      {
        if (SendBytes(port, new[] { EOT }) != ALLAVIK_ERRORS.RET_OK)
          return ALLAVIK_ERRORS.RET_ERR_SEND_CHAR;
        ended = GetByte(port, out var reply, BYTE_TIMEOUT_MS) == ALLAVIK_ERRORS.RET_OK && reply == ACK;
      }
      if (!ended || WaitFor(port, CRC_REQUEST) != ALLAVIK_ERRORS.RET_OK)
        return ALLAVIK_ERRORS.RET_ERR_GET_CHAR;
      if (SendBlock(port, 0, new byte[128]) != ALLAVIK_ERRORS.RET_OK)
        return ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER;

      // "\r\n" lets the programmer sync on its command parser before it answers.
      return SendBytes(port, new[] { (byte) '\r', (byte) '\n' });
    }

    /// <summary>
    /// Receives a file from the programmer, which is the sender, and writes it to a binary writer.
    /// </summary>
    /// <param name="port">The serial link to read the data from.</param>
    /// <param name="binaryWriter">The writer that writes the output data.</param>
    /// <param name="progress">A callback function to monitor the write progress.</param>
    /// <returns>ALLAVIK_ERRORS.RET_OK if the transfer completes else an error code.</returns>
    public static ALLAVIK_ERRORS Get(FR_USB_Host port, BinaryWriter binaryWriter, TransferProgressHandler progress)
    {
      var block = new byte[1024];
      byte number;
      int size;
      bool eot;

      // Block 0 is asked for with 'C'; a damaged one with NAK.
      var request = CRC_REQUEST;
      var retries = 0;
      while (true)
      {
        if (SendBytes(port, new[] { request }) != ALLAVIK_ERRORS.RET_OK)
          return ALLAVIK_ERRORS.RET_ERR_SEND_CHAR;
        var ret = ReceiveBlock(port, block, out number, out size, out eot);
        if (ret == ALLAVIK_ERRORS.RET_ERR_GET_FILE)
          return ret;
        if (ret == ALLAVIK_ERRORS.RET_OK && !eot && number == 0)
          break;
        if (++retries >= MAX_RETRIES)
          return Cancel(port, ALLAVIK_ERRORS.RET_ERR_GET_CHAR);
        request = ret == ALLAVIK_ERRORS.RET_ERR_UNKNOWN ? NAK : CRC_REQUEST;
      }

      // Block 0: file name, NUL, size in decimal, then a NUL or further fields after a space.
      var nameEnd = Array.IndexOf(block, (byte) 0, 0, size);
      var sizeEnd = nameEnd;
      while (sizeEnd >= 0 && sizeEnd + 1 < size && block[sizeEnd + 1] >= '0' && block[sizeEnd + 1] <= '9')
        sizeEnd++;
      if (nameEnd < 1 || sizeEnd == nameEnd ||
          !long.TryParse(Encoding.UTF8.GetString(block, nameEnd + 1, sizeEnd - nameEnd), out var streamLength))
        return Cancel(port, ALLAVIK_ERRORS.RET_ERR_GET_BUFFER);

      if (SendBytes(port, new[] { ACK, CRC_REQUEST }) != ALLAVIK_ERRORS.RET_OK)
        return ALLAVIK_ERRORS.RET_ERR_SEND_CHAR;

      var streamPosition = (long) 0;
      var expected = (byte) 1;
      var lastNotificationStep = 0;
      var eotSeen = false;
      retries = 0;
      while (true)
      {
        var ret = ReceiveBlock(port, block, out number, out size, out eot);
        byte reply;
        if (ret == ALLAVIK_ERRORS.RET_OK && eot)
        {
          // The first EOT is NAKed; the second is ACKed and followed by the closing block 0.
          if (!eotSeen)
          {
            eotSeen = true;
            reply = NAK;
          }
          else
            break;
        }
        else if (ret == ALLAVIK_ERRORS.RET_OK && number == expected && !eotSeen)
        {
          // Only the bytes still owed are written, so the 0x1A filling never reaches the file.
          var owed = streamLength - streamPosition;
          binaryWriter.Write(block, 0, owed > size ? size : (int) owed);
          streamPosition += owed > size ? size : owed;
          expected++;
          retries = 0;
          reply = ACK;

          var notificationStep = streamLength == 0 ? 100 : (int) (streamPosition * 100 / streamLength);
          if (notificationStep > lastNotificationStep)
          {
            lastNotificationStep = notificationStep;
            progress?.Invoke(lastNotificationStep);
          }
        }
        else if (ret == ALLAVIK_ERRORS.RET_OK && number == (byte) (expected - 1))
        {
          // The same block again: its ACK was lost. It is ACKed and not written twice.
          reply = ACK;
        }
        else
        {
          if (ret == ALLAVIK_ERRORS.RET_ERR_GET_FILE || ++retries >= MAX_RETRIES)
            return Cancel(port, ALLAVIK_ERRORS.RET_ERR_GET_BUFFER);
          reply = NAK;
        }

        if (SendBytes(port, new[] { reply }) != ALLAVIK_ERRORS.RET_OK)
          return ALLAVIK_ERRORS.RET_ERR_SEND_CHAR;
      }

      if (streamPosition < streamLength)
        return Cancel(port, ALLAVIK_ERRORS.RET_ERR_GET_BUFFER);

      // The closing block 0, all zero, ends the session.
      request = CRC_REQUEST;
      for (retries = 0; retries < MAX_RETRIES; retries++)
      {
        if (SendBytes(port, retries == 0 ? new[] { ACK, request } : new[] { request }) != ALLAVIK_ERRORS.RET_OK)
          return ALLAVIK_ERRORS.RET_ERR_SEND_CHAR;
        var ret = ReceiveBlock(port, block, out number, out size, out eot);
        if (ret == ALLAVIK_ERRORS.RET_OK && !eot && number == 0)
          return SendBytes(port, new[] { ACK });
        request = ret == ALLAVIK_ERRORS.RET_ERR_UNKNOWN ? NAK : CRC_REQUEST;
      }

      return ALLAVIK_ERRORS.RET_ERR_GET_CHAR;
    }

    /// <summary>
    /// Sends one block, SOH for 128 bytes or STX for 1024, and waits for its ACK. A NAK or a
    /// timeout sends it again; bytes other than ACK, NAK and CAN are passed over.
    /// </summary>
    /// <returns>ALLAVIK_ERRORS.RET_OK once the block is ACKed else ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER.</returns>
    private static ALLAVIK_ERRORS SendBlock(FR_USB_Host port, byte number, byte[] data)
    {
      var frame = new byte[data.Length + 5];
      frame[0] = data.Length == 128 ? SOH : STX;
      frame[1] = number;
      frame[2] = (byte) ~number;
      data.CopyTo(frame, 3);
      var crc = FR_CKS_Calc.YModemCalcCrc16(data, 0, data.Length);
      frame[frame.Length - 2] = (byte) (crc >> 8);
      frame[frame.Length - 1] = (byte) (crc & 0xFF);

      for (var retry = 0; retry < MAX_RETRIES; retry++)
      {
        if (SendBytes(port, frame) != ALLAVIK_ERRORS.RET_OK)
          return ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER;

        byte reply;
        do
        {
          if (GetByte(port, out reply, BYTE_TIMEOUT_MS) != ALLAVIK_ERRORS.RET_OK)
            break;
          if (reply == ACK)
            return ALLAVIK_ERRORS.RET_OK;
          if (reply == CAN)
            return ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER;
        } while (reply != NAK);
      }

      return ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER;
    }

    /// <summary>
    /// Receives one block into data.
    /// </summary>
    /// <returns>ALLAVIK_ERRORS.RET_OK for a whole block or an EOT (eot set),
    /// ALLAVIK_ERRORS.RET_ERR_UNKNOWN for a block whose number or CRC is wrong,
    /// ALLAVIK_ERRORS.RET_ERR_GET_FILE when the programmer answers with a refusal line instead
    /// or cancels, and ALLAVIK_ERRORS.RET_ERR_GET_CHAR on a timeout.</returns>
    private static ALLAVIK_ERRORS ReceiveBlock(FR_USB_Host port, byte[] data, out byte number, out int size, out bool eot)
    {
      number = 0;
      size = 0;
      eot = false;
      var line = new StringBuilder();
      byte first;
      while (true)
      {
        if (GetByte(port, out first, BYTE_TIMEOUT_MS) != ALLAVIK_ERRORS.RET_OK)
          return ALLAVIK_ERRORS.RET_ERR_GET_CHAR;
        if (first == SOH || first == STX)
          break;
        if (first == EOT)
        {
          eot = true;
          return ALLAVIK_ERRORS.RET_OK;
        }
        if (first == CAN)
          return ALLAVIK_ERRORS.RET_ERR_GET_FILE;
        // A text line in place of a block is an answer of the programmer: one closed by '!'
        // refuses the transfer.
        if (first != '\n')
          line.Append((char) first);
        else if (line.Length > 0 && line[line.Length - 1] == '!')
          return ALLAVIK_ERRORS.RET_ERR_GET_FILE;
        else
          line.Clear();
      }

      size = first == SOH ? 128 : 1024;
      var frame = new byte[size + 4];
      if (GetBuffer(port, frame, frame.Length, BLOCK_TIMEOUT_MS) != ALLAVIK_ERRORS.RET_OK)
        return ALLAVIK_ERRORS.RET_ERR_GET_CHAR;

      number = frame[0];
      Buffer.BlockCopy(frame, 2, data, 0, size);
      var crc = (ushort) (frame[size + 2] << 8 | frame[size + 3]);
      if ((frame[0] ^ frame[1]) != 0xFF || crc != FR_CKS_Calc.YModemCalcCrc16(data, 0, size))
        return ALLAVIK_ERRORS.RET_ERR_UNKNOWN;
      return ALLAVIK_ERRORS.RET_OK;
    }

    /// <summary>
    /// Reads bytes until the one expected, MAX_RETRIES timeouts at the most.
    /// </summary>
    private static ALLAVIK_ERRORS WaitFor(FR_USB_Host port, byte expected)
    {
      for (var retry = 0; retry < MAX_RETRIES;)
      {
        if (GetByte(port, out var rxChar, BYTE_TIMEOUT_MS) != ALLAVIK_ERRORS.RET_OK)
          retry++;
        else if (rxChar == expected)
          return ALLAVIK_ERRORS.RET_OK;
        else if (rxChar == CAN)
          return ALLAVIK_ERRORS.RET_ERR_GET_CHAR;
      }

      return ALLAVIK_ERRORS.RET_ERR_GET_CHAR;
    }

    /// <summary>
    /// Sends two CANs, which end the transfer on the other side, and returns the given code.
    /// </summary>
    private static ALLAVIK_ERRORS Cancel(FR_USB_Host port, ALLAVIK_ERRORS code)
    {
      SendBytes(port, new[] { CAN, CAN });
      return code;
    }

    /// <summary>
    /// Retrieves a byte from the serial link.
    /// </summary>
    /// <returns>ALLAVIK_ERRORS.RET_OK if a byte is received within timeout else ALLAVIK_ERRORS.RET_ERR_GET_CHAR.</returns>
    private static ALLAVIK_ERRORS GetByte(FR_USB_Host port, out byte rxChar, int timeout_ms)
    {
      rxChar = 0x00;
      try
      {
        port.ReadTimeout = timeout_ms;
        var value = port.ReadByte();
        if (value < 0) return ALLAVIK_ERRORS.RET_ERR_GET_CHAR;
        rxChar = (byte) value;
        return ALLAVIK_ERRORS.RET_OK;
      }
      catch (Exception)
      {
        return ALLAVIK_ERRORS.RET_ERR_GET_CHAR;
      }
    }

    /// <summary>
    /// Retrieves size bytes from the serial link; the timeout covers them all.
    /// </summary>
    /// <returns>ALLAVIK_ERRORS.RET_OK if all bytes are received within timeout else ALLAVIK_ERRORS.RET_ERR_GET_BUFFER.</returns>
    private static ALLAVIK_ERRORS GetBuffer(FR_USB_Host port, byte[] rxBuffer, int size, int timeout_ms)
    {
      var deadline = DateTime.UtcNow.AddMilliseconds(timeout_ms);
      var idx = 0;
      try
      {
        while (idx < size)
        {
          var left = (int) (deadline - DateTime.UtcNow).TotalMilliseconds;
          if (left <= 0) return ALLAVIK_ERRORS.RET_ERR_GET_BUFFER;
          port.ReadTimeout = left;
          idx += port.Read(rxBuffer, idx, size - idx);
        }

        return ALLAVIK_ERRORS.RET_OK;
      }
      catch (Exception)
      {
        return ALLAVIK_ERRORS.RET_ERR_GET_BUFFER;
      }
    }

    /// <summary>
    /// Sends bytes to the serial link.
    /// </summary>
    /// <returns>ALLAVIK_ERRORS.RET_OK if the bytes are sent else ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER.</returns>
    private static ALLAVIK_ERRORS SendBytes(FR_USB_Host port, byte[] txBuffer)
    {
      try
      {
        port.Write(txBuffer, 0, txBuffer.Length);
        return ALLAVIK_ERRORS.RET_OK;
      }
      catch (Exception)
      {
        return ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER;
      }
    }
  }
}
