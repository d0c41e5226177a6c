using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;

namespace ALLAVIK
{
  internal static class FR_TCP_YModem
  {
    /// <summary>
    /// Sends the data of a binary reader to a network stream using a fast YModem-like transfer
    /// that is tailored to the PelreNix system.
    /// </summary>
    /// <param name="stream">The network stream instance to write the data to.</param>
    /// <param name="binaryReader">The reader that provides the data to send.</param>
    /// <param name="fileName">The name of the file streamed.</param>
    /// <param name="progress">A callback function to monitor the read progress.</param>
    /// <returns>ALLAVIK_ERRORS.RET_OK if the transfer completes else an error code.</returns>
    public static ALLAVIK_ERRORS FastSend(NetworkStream stream, BinaryReader binaryReader, string fileName,
      TransferProgressHandler progress)
    {
      // 1028 bytes per packet: 'H', packet number, its one's complement, 1024 data bytes, and one
      // checksum byte at index 1027. FastGet and ParseFormat rely on the same layout.
      byte[] packet = new byte[1028];

      var packetIdx = 0;

      byte ch;
      var aborts = 0;
      var packetNumber = (byte) 0;
      var ackPacketIdx = 0;
      // The state machine starts by waiting for the receiver's 'S'. Each packet is then followed
      // by batched 'C' acknowledgements, and the transfer ends with a trailer packet that carries
      // the running checksum.
      var xmodemState = FR_TCP_YM_SEND_FSM.GET_SOT;
      var streamPosition = (long) 0;
      var streamLength = binaryReader.BaseStream.Length;
      // Running sum of the per-packet checksum bytes. A uint wraps silently, and FastGet sums the
      // same way, so both sides still agree after a wrap.
      var checksum = (uint) 0;
      var lastProgressStep = 0;

      while (true)
      {
        switch (xmodemState)
        {
          case FR_TCP_YM_SEND_FSM.GET_SOT:
            // Each attempt waits 100 ms. Five failed reads, about half a second of silence, end
            // the handshake.
            if (GetByte(stream, out ch, 100) != ALLAVIK_ERRORS.RET_OK)
            {
              aborts++;
              if (aborts < 5) continue;
              return ALLAVIK_ERRORS.RET_ERR_GET_CHAR;
            }

            // 'S' starts the transfer. 'N' counts as an abort and the wait continues. Any other
            // byte ends the transfer at once.
            if (ch == 'S')
              xmodemState = FR_TCP_YM_SEND_FSM.SEND_FIRST_PACKET;
            else if (ch == 'N')
              aborts++;
            else
              return ALLAVIK_ERRORS.RET_ERR_GET_CHAR;
            break;

          case FR_TCP_YM_SEND_FSM.SEND_FIRST_PACKET:
            // Packet 0 is the header packet. Clearing it leaves zeros after the size text, so
            // stale data never follows the size.
            Array.Clear(packet, 0, packet.Length);
            packet[0] = (byte) 'H';
            packet[1] = 0;
            // 255 is the complement of packet number 0, as ParseFormat requires.
            packet[2] = 255;
            // The newline separates the name from the decimal size text. FastGet searches for it
            // from index 3 to find where the size starts.
            var filename = System.Text.Encoding.UTF8.GetBytes(fileName + '\n');
            var fileSize = System.Text.Encoding.UTF8.GetBytes(streamLength.ToString());
            filename.CopyTo(packet, 3);
            fileSize.CopyTo(packet, 3 + filename.Length);
            packet[1027] = FR_CKS_Calc.FastSendCalcCheckSum(packet);
            if (SendBuffer(stream, packet, packet.Length) != ALLAVIK_ERRORS.RET_OK)
              return ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER;
            xmodemState = FR_TCP_YM_SEND_FSM.SEND_PACKET;
            break;

          case FR_TCP_YM_SEND_FSM.SEND_PACKET:
            // The byte packet number wraps from 255 to 0. FastGet keeps its counter in a byte too,
            // so the numbers still match after a wrap.
            packetNumber++;
            // packetIdx counts every data packet sent and never wraps. Comparing it with
            // ackPacketIdx gives the number of unacknowledged packets.
            packetIdx++;
            packet[0] = (byte) 'H';
            packet[1] = packetNumber;
            packet[2] = (byte) ~packetNumber;
            // A short final read leaves the tail of the data area unchanged. The receiver writes
            // only the bytes still owed to the file, so that tail is ignored.
            streamPosition += binaryReader.Read(packet, 3, 1024);
            // The checksum is stored in the packet and added to the running total in one step. The
            // trailer carries that total.
            checksum += packet[1027] = FR_CKS_Calc.FastSendCalcCheckSum(packet);
            if (SendBuffer(stream, packet, packet.Length) != ALLAVIK_ERRORS.RET_OK)
              return ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER;
            // Acknowledgements are collected only after more than 16384 unacknowledged packets, or
            // once all data is sent. This keeps the sender from stopping after every packet.
            if (packetIdx - ackPacketIdx > 16384 || streamPosition >= streamLength)
              xmodemState = FR_TCP_YM_SEND_FSM.WAIT_ACK;
            {
              // Example: 2500 bytes read of 10000 gives step 25. The callback fires only when the
              // whole percentage rises.
              var progressStep = (int) (streamPosition * 100 / streamLength);
              // Continuing here skips the break, but the loop reenters the same state either way.
              if (progressStep <= lastProgressStep) continue;

              lastProgressStep = progressStep;
              progress?.Invoke(lastProgressStep);
            }
            break;

          case FR_TCP_YM_SEND_FSM.SEND_LAST_PACKET:
            packetNumber++;
            packet[0] = (byte) 'H';
            packet[1] = packetNumber;
            packet[2] = (byte) ~packetNumber;
            // The trailer sends the 32-bit total low byte first, in the order FastGet compares it.
            packet[3] = (byte) (checksum & 0xFF);
            packet[4] = (byte) ((checksum >> 8) & 0xFF);
            packet[5] = (byte) ((checksum >> 16) & 0xFF);
            packet[6] = (byte) ((checksum >> 24) & 0xFF);
            packet[1027] = FR_CKS_Calc.FastSendCalcCheckSum(packet);
            if (SendBuffer(stream, packet, packet.Length) != ALLAVIK_ERRORS.RET_OK)
              return ALLAVIK_ERRORS.RET_ERR_SEND_BUFFER;
            // A single 'C' after the trailer confirms that the receiver's total matched.
            if (GetByte(stream, out ch, 5000) != ALLAVIK_ERRORS.RET_OK)
              return ALLAVIK_ERRORS.RET_ERR_GET_CHAR;
            if (ch != 'C')
              return ALLAVIK_ERRORS.RET_ERR_GET_CHAR;
            return ALLAVIK_ERRORS.RET_OK;

          case FR_TCP_YM_SEND_FSM.WAIT_ACK:
            // Each outstanding data packet must be answered by exactly one 'C', each within 5 s.
            // Anything else aborts the transfer.
            while (ackPacketIdx < packetIdx)
            {
              if (GetByte(stream, out ch, 5000) != ALLAVIK_ERRORS.RET_OK)
                return ALLAVIK_ERRORS.RET_ERR_GET_CHAR;
              if (ch != 'C')
                return ALLAVIK_ERRORS.RET_ERR_GET_CHAR;
              ackPacketIdx++;
            }

            if (streamPosition >= streamLength)
              xmodemState = FR_TCP_YM_SEND_FSM.SEND_LAST_PACKET;
            else
              xmodemState = FR_TCP_YM_SEND_FSM.SEND_PACKET;
            break;
          default:
            continue;
        }
      }
    }

    /// <summary>
    /// Receives data from a network stream using a fast YModem-like transfer
    /// that is tailored to the PelreNix system, and writes it to a binary writer.
    /// </summary>
    /// <param name="stream">The network stream instance to read the data from.</param>
    /// <param name="binaryWriter">The writer that writes the output data.</param>
    /// <param name="progress">A callback function to monitor the write progress.</param>
    /// <returns>ALLAVIK_ERRORS.RET_OK if the transfer completes else an error code.</returns>
    public static ALLAVIK_ERRORS FastGet(NetworkStream stream, BinaryWriter binaryWriter, TransferProgressHandler progress)
    {
      byte[] packet = new byte[1028];

      var packetNumber = (byte) 0;
      // The receiver opens with 'S'. If it fails it sends 'N', which FastSend counts as an abort.
      var xModemState = FR_TCP_YM_GET_FSM.SEND_SOT;
      var streamPosition = (long) 0;
      var streamLength = (long) 0;
      var checksum = (uint) 0;
      var lastNotificationStep = 0;

      while (true)
      {
        switch (xModemState)
        {
          case FR_TCP_YM_GET_FSM.SEND_SOT:
            if (SendByte(stream, (byte) 'S') != ALLAVIK_ERRORS.RET_OK)
              return ALLAVIK_ERRORS.RET_ERR_GET_CHAR;
            xModemState = FR_TCP_YM_GET_FSM.GET_FIRST_PACKET;
            break;

          case FR_TCP_YM_GET_FSM.GET_FIRST_PACKET:
            if (GetBuffer(stream, packet, packet.Length, 5000) != ALLAVIK_ERRORS.RET_OK)
            {
              SendByte(stream, (byte) 'N');
              xModemState = FR_TCP_YM_GET_FSM.ABORT_RECEIVE;
              break;
            }

            // The header packet must carry number 0, because packetNumber is still 0 here.
            if (ParseFormat(packet, packetNumber) != ALLAVIK_ERRORS.RET_OK)
            {
              SendByte(stream, (byte) 'N');
              xModemState = FR_TCP_YM_GET_FSM.ABORT_RECEIVE;
              break;
            }

            const int fileSizeIndex = 3;

            // Adding 1 makes a missing newline (IndexOf returns -1) show up as 0.
            var offset = Array.IndexOf(packet, (byte) '\n', fileSizeIndex) + 1;
            if (offset == 0)
            {
              SendByte(stream, (byte) 'N');
              xModemState = FR_TCP_YM_GET_FSM.ABORT_RECEIVE;
              break;
            }

            // The size text runs from after the newline up to, but not including, the checksum
            // byte at index 1027.
            if (!long.TryParse(System.Text.Encoding.UTF8.GetString(packet, offset, packet.Length - offset - 1),
                  out streamLength))
            {
              SendByte(stream, (byte) 'N');
              xModemState = FR_TCP_YM_GET_FSM.ABORT_RECEIVE;
              break;
            }

            // An empty file has no data packets: the trailer follows the header.
            xModemState = streamLength == 0 ? FR_TCP_YM_GET_FSM.GET_LAST_PACKET : FR_TCP_YM_GET_FSM.GET_PACKET;
            break;

          case FR_TCP_YM_GET_FSM.GET_PACKET:
            packetNumber++;
            if (GetBuffer(stream, packet, packet.Length, 5000) != ALLAVIK_ERRORS.RET_OK)
            {
              SendByte(stream, (byte) 'N');
              xModemState = FR_TCP_YM_GET_FSM.ABORT_RECEIVE;
              break;
            }

            if (ParseFormat(packet, packetNumber) != ALLAVIK_ERRORS.RET_OK)
            {
              SendByte(stream, (byte) 'N');
              xModemState = FR_TCP_YM_GET_FSM.ABORT_RECEIVE;
              break;
            }

            // Only the bytes still owed are written, so padding in the final data packet never
            // reaches the file. Example: length 2500 gives writes of 1024, 1024 and 452.
            binaryWriter.Write(packet, 3, streamLength - streamPosition > 1024 ? 1024 : (int) (streamLength - streamPosition));
            // The position advances by a full 1024 even for a short last packet. It can therefore
            // pass streamLength (3072 for 2500 bytes), which is why the percentage is clamped to
            // 100.
            streamPosition += 1024;
            // The receiver sums the checksum byte as received, which ParseFormat has just checked
            // against the packet data.
            checksum += packet[1027];
            {
              var notificationStep = (int) (streamPosition * 100 / streamLength);
              if (notificationStep > lastNotificationStep)
              {
                lastNotificationStep = notificationStep > 100 ? 100 : notificationStep;
                progress?.Invoke(lastNotificationStep);
              }
            }

            if (streamPosition >= streamLength)
              xModemState = FR_TCP_YM_GET_FSM.GET_LAST_PACKET;
            break;

          case FR_TCP_YM_GET_FSM.GET_LAST_PACKET:
            packetNumber++;
            if (GetBuffer(stream, packet, packet.Length, 5000) != ALLAVIK_ERRORS.RET_OK)
            {
              SendByte(stream, (byte) 'N');
              xModemState = FR_TCP_YM_GET_FSM.ABORT_RECEIVE;
              break;
            }

            if (ParseFormat(packet, packetNumber) != ALLAVIK_ERRORS.RET_OK)
            {
              SendByte(stream, (byte) 'N');
              xModemState = FR_TCP_YM_GET_FSM.ABORT_RECEIVE;
              break;
            }

            // The four trailer bytes must equal the running total, low byte first.
            if (packet[3] != (checksum & 0xFF) ||
                packet[4] != ((checksum >> 8) & 0xFF) ||
                packet[5] != ((checksum >> 16) & 0xFF) ||
                packet[6] != ((checksum >> 24) & 0xFF))
            {
              SendByte(stream, (byte) 'N');
              xModemState = FR_TCP_YM_GET_FSM.ABORT_RECEIVE;
              break;
            }

            if (SendByte(stream, (byte) 'C') != ALLAVIK_ERRORS.RET_OK)
              return ALLAVIK_ERRORS.RET_ERR_SEND_CHAR;
            return ALLAVIK_ERRORS.RET_OK;

          case FR_TCP_YM_GET_FSM.ABORT_RECEIVE:
            // Leftover packets are read and discarded until 10 s pass with no full packet, so they
            // do not mix into the next exchange.
            while (GetBuffer(stream, packet, packet.Length, 10000) == ALLAVIK_ERRORS.RET_OK) {}
            return ALLAVIK_ERRORS.RET_ERR_FAST_GET;
          default:
            continue;
        }
      }
    }

    /// <summary>
    /// Retrieves a byte from a stream.
    /// </summary>
    /// <param name="stream">The stream instance to read from.</param>
    /// <param name="rxChar">The received byte.</param>
    /// <param name="timeout_ms">The timeout before reporting an error.</param>
    /// <returns>ALLAVIK_ERRORS.RET_OK if byte is received within timeout else ALLAVIK_ERRORS.RET_ERR_GET_CHAR</returns>
    private static ALLAVIK_ERRORS GetByte(NetworkStream stream, out byte rxChar, int timeout_ms)
    {
      var sw = new Stopwatch();

      rxChar = 0x00;

      sw.Start();

      try
      {
        // Busy-polls DataAvailable until a byte arrives or the time runs out. The thread stays
        // busy while waiting.
        while (sw.ElapsedMilliseconds < timeout_ms)
        {
          if (!stream.DataAvailable) continue;
          rxChar = (byte) stream.ReadByte();
          sw.Stop();
          return ALLAVIK_ERRORS.RET_OK;
        }

        return ALLAVIK_ERRORS.RET_ERR_GET_CHAR;
      }
      catch (Exception)
      {
        return ALLAVIK_ERRORS.RET_ERR_GET_CHAR;
      }
    }

    /// <summary>
    /// Sends a byte to a stream.
    /// </summary>
    /// <param name="stream">The stream instance to write to.</param>
    /// <param name="txChar">The byte to send.</param>
    /// <returns>ALLAVIK_ERRORS.RET_OK if byte is sent or ALLAVIK_ERRORS.RET_ERR_GET_CHAR.</returns>
    private static ALLAVIK_ERRORS SendByte(NetworkStream stream, byte txChar)
    {
      try
      {
        stream.WriteByte(txChar);
        return ALLAVIK_ERRORS.RET_OK;
      }
      catch (Exception)
      {
        return ALLAVIK_ERRORS.RET_ERR_GET_CHAR;
      }
    }

    /// <summary>
    /// Retrieves a chunk of data from a stream.
    /// </summary>
    /// <param name="stream">The stream instance to read from.</param>
    /// <param name="rxBuffer">The buffer that receives the data read from the stream.</param>
    /// <param name="size">The buffer size.</param>
    /// <param name="timeout_ms">The timeout before reporting an error.</param>
    /// <returns>ALLAVIK_ERRORS.RET_OK if data is received within timeout else ALLAVIK_ERRORS.RET_ERR_GET_BUFFER.</returns>
    private static ALLAVIK_ERRORS GetBuffer(NetworkStream stream, byte[] rxBuffer, int size, int timeout_ms)
    {
      var sw = new Stopwatch();
      var idx = 0;
      var bytesToRead = size;

      sw.Start();

      try
      {
        // The timeout covers the whole buffer, not each read. Partial reads are collected until
        // all size bytes are in.
        while (sw.ElapsedMilliseconds < timeout_ms)
        {
          if (bytesToRead > 0)
          {
            if (stream.DataAvailable)
            {
              var bytesRead = stream.Read(rxBuffer, idx, bytesToRead);
              idx += bytesRead;
              bytesToRead -= bytesRead;
            }
          }
          else
          {
            sw.Stop();
            return ALLAVIK_ERRORS.RET_OK;
          }
        }

        return ALLAVIK_ERRORS.RET_ERR_GET_BUFFER;
      }
      catch (IOException)
      {
        return ALLAVIK_ERRORS.RET_ERR_GET_BUFFER;
      }
    }

    /// <summary>
    /// Sends a chunk of data to a stream.
    /// </summary>
    /// <param name="stream">The stream instance to write to.</param>
    /// <param name="txBuffer">The buffer of the data to send.</param>
    /// <param name="size">The size of the data to send.</param>
    /// <returns>ALLAVIK_ERRORS.RET_OK if data size is sent to stream else ALLAVIK_ERRORS.RET_ERR_GET_BUFFER.</returns>
    private static ALLAVIK_ERRORS SendBuffer(NetworkStream stream, byte[] txBuffer, int size)
    {
      try
      {
        stream.Write(txBuffer, 0, size);
      }
      catch (Exception)
      {
        return ALLAVIK_ERRORS.RET_ERR_GET_BUFFER;
      }

      return ALLAVIK_ERRORS.RET_OK;
    }

    /// <summary>
    /// Parses a packet received from the PelreNix system.
    /// </summary>
    /// <param name="packet">The PelreNix packet to parse.</param>
    /// <param name="number">The packet number.</param>
    /// <returns>ALLAVIK_ERRORS.RET_OK if parsing is OK else ALLAVIK_ERRORS.RET_ERR_UNKNOWN.</returns>
    private static ALLAVIK_ERRORS ParseFormat(byte[] packet, byte number)
    {
      if (packet[0] != 'H') return ALLAVIK_ERRORS.RET_ERR_UNKNOWN;
      if (packet[1] != number) return ALLAVIK_ERRORS.RET_ERR_UNKNOWN;
      // The number and its complement must XOR to 0xFF, for example 0x03 and 0xFC.
      if ((packet[1] ^ packet[2]) != 0xFF) return ALLAVIK_ERRORS.RET_ERR_UNKNOWN;
      return packet[1027] == FR_CKS_Calc.FastSendCalcCheckSum(packet) ? ALLAVIK_ERRORS.RET_OK : ALLAVIK_ERRORS.RET_ERR_UNKNOWN;
    }
  }
}
