/*
 * Runs the shared job tests over a serial link built from a pty pair, and adds the cases only USB
 * has. Opening an unavailable COM port fails, and a log stream cannot start on a USB handle.
 * YModemRuleTests drives FR_USB_YModem.Get directly while the test writes the sender's side byte
 * by byte on the pty's other end.
 */
using System.IO.Ports;
using ALLAVIK;
using Xunit;

namespace ALLAVIK.Tests
{
    public sealed class UsbStandIn : StandIn
    {
        public UsbStandIn() : base("127.0.0.1", "COM7") { }
    }

    /// <summary>
    /// The jobs on a USB handle, over a pty pair, and what only USB refuses.
    /// </summary>
    public class UsbJobTests : TransportJobTests<UsbStandIn>
    {
        public UsbJobTests(UsbStandIn standIn) : base(standIn) { }

        [Fact]
        public void OpenAndClose()
        {
            object handle = standIn.Open(manager);

            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_CloseCommunication(handle));
            // COM99 cannot be opened here, so the open fails with RET_ERR_OPEN_CHANNEL and the
            // matching text.
            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_OPEN_CHANNEL, manager.FR_OpenCommunication(out handle, "COM99", "115200"));
            Assert.StartsWith("Cannot open communication port", manager.FR_GetLastErrorMessage());
        }

        [Fact]
        public void LogStream_IsRefusedWithoutANetworkAddress()
        {
            object handle = standIn.Open(manager);

            // A USB handle has no network address for the stream to connect to, so even default
            // options fail.
            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_LOG_CONNECT_FAILED, manager.FR_StartLogStream(handle, new LogStreamOptions(), out object stream));
            Assert.Null(stream);
            Assert.StartsWith("Unable to connect", manager.FR_GetLastErrorMessage());
            manager.FR_CloseCommunication(handle);
        }
    }

    /// <summary>
    /// FR_USB_YModem.Get against a peer that this test plays itself, with one damaged block.
    /// </summary>
    public class YModemRuleTests
    {
        [Fact]
        public void Get_NaksABlockWhoseCrcIsWrong_AndTakesItsRepeat()
        {
            using PtyPair pty = new PtyPair("COM9");
            using SerialPort peer = new SerialPort(pty.OtherEnd, 115200) { ReadTimeout = 5000 };
            peer.Open();
            FR_USB_Host host = new FR_USB_Host("COM9", 115200, Parity.None, 8, StopBits.One);
            host.Open();
            byte[] data = new byte[1024];
            new Random(5).NextBytes(data);
            MemoryStream received = new MemoryStream();
            // Get blocks until the transfer ends, so it runs on another task while this thread
            // plays the sender.
            Task<ALLAVIK_ERRORS> get = Task.Run(() => FR_USB_YModem.Get(host, new BinaryWriter(received), null));

            // The expected YModem exchange runs in this order. The receiver asks with C, and block
            // 0 carries the name and the size 1000. Block 1 is sent with a damaged CRC and is
            // NAKed, and its repeat is ACKed. The first EOT is NAKed and the second ACKed. After
            // another C, an empty block 0 ends the batch.
            Assert.Equal('C', peer.ReadByte());
            byte[] block0 = new byte[128];
            System.Text.Encoding.ASCII.GetBytes("f.bin\0" + "1000").CopyTo(block0, 0);
            WriteBlock(peer, 0, block0, false);
            Assert.Equal(0x06, peer.ReadByte());
            Assert.Equal('C', peer.ReadByte());
            WriteBlock(peer, 1, data, true);
            Assert.Equal(0x15, peer.ReadByte());
            WriteBlock(peer, 1, data, false);
            Assert.Equal(0x06, peer.ReadByte());
            peer.Write(new byte[] { 0x04 }, 0, 1);
            Assert.Equal(0x15, peer.ReadByte());
            peer.Write(new byte[] { 0x04 }, 0, 1);
            Assert.Equal(0x06, peer.ReadByte());
            Assert.Equal('C', peer.ReadByte());
            WriteBlock(peer, 0, new byte[128], false);
            Assert.Equal(0x06, peer.ReadByte());

            Assert.Equal(ALLAVIK_ERRORS.RET_OK, get.Result);
            // The size in block 0 cuts the 1024-byte block down to its first 1000 bytes.
            Assert.Equal(data.Take(1000), received.ToArray());
            host.Close();
        }

        /// <summary>
        /// Builds a YModem frame: 0x01 for 128 data bytes or 0x02 otherwise, then the block number
        /// and its complement, the data, and the CRC-16 high byte first. A damaged frame inverts
        /// only the low CRC byte.
        /// </summary>
        private static void WriteBlock(SerialPort peer, byte number, byte[] data, bool damaged)
        {
            ushort crc = FR_CKS_Calc.YModemCalcCrc16(data, 0, data.Length);
            byte[] frame = new byte[data.Length + 5];
            frame[0] = (byte)(data.Length == 128 ? 0x01 : 0x02);
            frame[1] = number;
            frame[2] = (byte)~number;
            data.CopyTo(frame, 3);
            frame[^2] = (byte)(crc >> 8);
            frame[^1] = (byte)(damaged ? ~crc : crc);
            peer.Write(frame, 0, frame.Length);
        }
    }
}
