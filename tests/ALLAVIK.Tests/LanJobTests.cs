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
}
