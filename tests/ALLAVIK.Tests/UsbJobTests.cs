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
    /// The USB jobs through ComManager against the stand-in on a pty pair, and the YModem rules
    /// they rest on.
    /// </summary>
    public class UsbJobTests : IClassFixture<UsbStandIn>
    {
        private readonly UsbStandIn standIn;
        private readonly ComManager manager = new ComManager();

        public UsbJobTests(UsbStandIn standIn)
        {
            this.standIn = standIn;
        }

        [Fact]
        public void OpenAndClose()
        {
            object handle = standIn.Open(manager);

            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_CloseCommunication(handle));
            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_INVALID_BAUDRATE, manager.FR_OpenCommunication(out handle, "COM7", "1234"));
            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_INVALID_FORMAT, manager.FR_OpenCommunication(out handle, "COM7", "fast"));
            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_OPEN_CHANNEL, manager.FR_OpenCommunication(out handle, "COM99", "115200"));
            Assert.StartsWith("Cannot open communication port", manager.FR_GetLastErrorMessage());
        }

        [Fact]
        public void SendCommand_AndSendCommandEx_GetTheirAnswers()
        {
            object handle = standIn.Open(manager);

            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_SendCommand(handle, "#SGETERR"));
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_GetAnswer(handle, out string answer, 3000));
            Assert.Equal(StandIn.Workers + 1, StandIn.Answers(answer));

            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_SendCommand_Ex(handle, new[] { 1, 3 }, "PING"));
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_GetAnswer(handle, out answer, 3000));
            Assert.Equal("01|PING\n01|>\n03|PING\n03|>\n", answer);
            manager.FR_CloseCommunication(handle);
        }

        [Fact]
        public void SendFile_ThenGetFile_GivesTheSameBytes()
        {
            object handle = standIn.Open(manager);
            string local = Directory.CreateTempSubdirectory("usb").FullName;
            byte[] data = new byte[5000];
            new Random(4).NextBytes(data);
            File.WriteAllBytes(Path.Combine(local, "data.bin"), data);
            List<int> sent = new List<int>();
            List<int> got = new List<int>();

            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_SendFile(handle, Path.Combine(local, "data.bin"), "/ROM/", sent.Add));
            File.Delete(Path.Combine(local, "data.bin"));
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_GetFile(handle, "data.bin", local, "BIN", got.Add));

            Assert.Equal(data, File.ReadAllBytes(Path.Combine(local, "data.bin")));
            Assert.Equal(100, sent.Last());
            Assert.Equal(100, got.Last());
            manager.FR_CloseCommunication(handle);
        }

        [Fact]
        public void GetFile_RefusedByTheProgrammerOrForAMissingFolder_LeavesTheLinkUsable()
        {
            object handle = standIn.Open(manager);
            string local = Directory.CreateTempSubdirectory("usb").FullName;

            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_GET_FILE, manager.FR_GetFile(handle, "data.bin", Path.Combine(local, "no folder"), "BIN", null));
            Assert.Equal("Invalid destination path.", manager.FR_GetLastErrorMessage());
            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_GET_FILE, manager.FR_GetFile(handle, "none.bin", local, "BIN", null));
            Assert.Equal("An error occurred during the file reception.", manager.FR_GetLastErrorMessage());

            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_SendCommand(handle, "#2*PING"));
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_GetAnswer(handle, out string answer, 3000));
            Assert.Equal("02|PING\n02|>\n", answer);
            manager.FR_CloseCommunication(handle);
        }

        [Fact]
        public void RunProject_CallsBackPerChannel()
        {
            object handle = standIn.Open(manager);
            File.WriteAllText(Path.Combine(standIn.Folder, "demo.prj"), "project");
            List<string> calls = new List<string>();

            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_RunProject(handle, "demo", new[] { 1, 2, 3, 4 }, 5000, (ch, ok) => calls.Add(ch + ":" + ok)));
            Assert.Equal(new[] { "1:True", "2:True", "3:True", "4:True" }, calls);
            manager.FR_CloseCommunication(handle);
        }

        [Fact]
        public void GetPublicKey_ThenEncryptData()
        {
            object handle = standIn.Open(manager);

            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_GetPublicKey(handle));
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_EncryptData(handle, new byte[40], out byte[] output, out byte[] header));
            Assert.Equal(48, output.Length);
            Assert.Equal(384, header.Length);
            manager.FR_CloseCommunication(handle);
        }

        [Fact]
        public void Gateway_FilesReachTheirPort_AndNoLogStream()
        {
            object handle = standIn.Open(manager);
            string local = Directory.CreateTempSubdirectory("usb").FullName;
            byte[] data = new byte[3000];
            new Random(7).NextBytes(data);
            File.WriteAllBytes(Path.Combine(local, "gw.bin"), data);

            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_SendCommandToAMPlus(handle, 2, "PING"));
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_GetAnswer(handle, out string answer, 3000));
            Assert.Equal("57|PING\n57|>\n", answer);
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_SendFileToAMPlus(handle, Path.Combine(local, "gw.bin"), "BIN", 1, null));
            File.Delete(Path.Combine(local, "gw.bin"));
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_GetFileFromAMPlus(handle, "gw.bin", local, "BIN", 1, null));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(local, "gw.bin")));
            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_GET_FILE, manager.FR_GetFileFromAMPlus(handle, "gw.bin", local, "BIN", 3, null));

            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_LOG_CONNECT_FAILED, manager.FR_StartLogStream(handle, new LogStreamOptions(), out object stream));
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
            Task<ALLAVIK_ERRORS> get = Task.Run(() => FR_USB_YModem.Get(host, new BinaryWriter(received), null));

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
            Assert.Equal(data.Take(1000), received.ToArray());
            host.Close();
        }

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
