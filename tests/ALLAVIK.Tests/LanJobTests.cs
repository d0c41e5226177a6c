using System.Net;
using System.Net.Sockets;
using System.Text;
using ALLAVIK;
using ProgrammerStandIn;
using Xunit;

namespace ALLAVIK.Tests
{
    public sealed class LanStandIn : StandIn
    {
        public LanStandIn() : base("127.0.0.2") { }
    }

    /// <summary>
    /// The jobs on a LAN handle, and what only LAN refuses.
    /// </summary>
    public class LanJobTests : TransportJobTests<LanStandIn>
    {
        public LanJobTests(LanStandIn standIn) : base(standIn) { }

        [Fact]
        public void OpenAndClose()
        {
            object handle = standIn.Open(manager);

            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_CloseCommunication(handle));
            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE, manager.FR_CloseCommunication(handle));
            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_OPEN_CHANNEL, manager.FR_OpenCommunication(out handle, "LAN", standIn.Address + ":1"));
            Assert.StartsWith("Cannot open communication port", manager.FR_GetLastErrorMessage());
        }

        [Fact]
        public void HandleOfAnotherManager_AndAnEmptyCommand_AreRefused()
        {
            object handle = standIn.Open(new ComManager());

            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_INVALID_HANDLE, manager.FR_SendCommand(handle, "#GETENGSTATUS"));
            Assert.Equal("Handle is null or does not exist", manager.FR_GetLastErrorMessage());

            handle = standIn.Open(manager);
            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_INVALID_COMMAND, manager.FR_SendCommand(handle, ""));
            Assert.Equal("Command is null or empty string.", manager.FR_GetLastErrorMessage());
            manager.FR_CloseCommunication(handle);
        }

        [Fact]
        public void SendCommandEx_ToTheOnlyActiveChannel_WaitsForThatChannelAlone()
        {
            string folder = Directory.CreateTempSubdirectory("standin").FullName;
            using (Programmer.Start(new StandInOptions { Address = "127.0.0.6", Folder = folder, Workers = 1 }))
            {
                Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_OpenCommunication(out object handle, "LAN", "127.0.0.6:1234"));
                Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_SendCommand_Ex(handle, new[] { 1 }, "CLRERR"));
                Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_GetAnswer(handle, out string answer, 3000));
                Assert.Equal("01|CLRERR\n01|>\n", answer);
                manager.FR_CloseCommunication(handle);
            }
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// FR_TCP_YModem.FastGet against a sender that this test plays itself.
    /// </summary>
    public class FastTransferRuleTests
    {
        [Fact]
        public void FastGet_OfAnEmptyFile_TakesTheTrailerRightAfterTheHeader()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using TcpClient client = new TcpClient();
            client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            using TcpClient peer = listener.AcceptTcpClient();
            listener.Stop();
            NetworkStream sender = peer.GetStream();
            sender.ReadTimeout = 5000;
            MemoryStream received = new MemoryStream();
            Task<ALLAVIK_ERRORS> get = Task.Run(() => FR_TCP_YModem.FastGet(client.GetStream(), new BinaryWriter(received), null));

            Assert.Equal('S', sender.ReadByte());
            byte[] header = new byte[1028];
            Encoding.UTF8.GetBytes("empty.bin\n0").CopyTo(header, 3);
            WritePacket(sender, 0, header);
            WritePacket(sender, 1, new byte[1028]);
            Assert.Equal('C', sender.ReadByte());

            Assert.Equal(ALLAVIK_ERRORS.RET_OK, get.Result);
            Assert.Equal(0, received.Length);
        }

        private static void WritePacket(NetworkStream sender, byte number, byte[] packet)
        {
            packet[0] = (byte)'H';
            packet[1] = number;
            packet[2] = (byte)~number;
            packet[1027] = FR_CKS_Calc.FastSendCalcCheckSum(packet);
            sender.Write(packet, 0, packet.Length);
        }
    }
}
