/*
 * Holds job tests that take the StandIn type as their fixture, so each derived class runs every
 * test here over its own link through the same ComManager calls. Each test opens a handle and runs
 * one job: a command, a file transfer, a project run, a key request or a gateway job. It then
 * checks answers, error codes and last-error texts, and closes the handle. Local files live in a
 * temporary folder, while files on the programmer's side sit in the StandIn's folder.
 */
using ALLAVIK;
using Xunit;

namespace ALLAVIK.Tests
{
    /// <summary>
    /// The jobs that run the same way on LAN and on USB, through ComManager against the stand-in;
    /// LanJobTests and UsbJobTests run them on their own link.
    /// </summary>
    public abstract class TransportJobTests<TStandIn> : IClassFixture<TStandIn> where TStandIn : StandIn
    {
        protected readonly TStandIn standIn;
        protected readonly ComManager manager = new ComManager();
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh folder for its
        /// local files.
        /// </summary>
        private readonly string local = Directory.CreateTempSubdirectory("local").FullName;

        protected TransportJobTests(TStandIn standIn)
        {
            this.standIn = standIn;
        }

        /// <summary>
        /// A file of random bytes in a local folder of the test.
        /// </summary>
        private byte[] LocalFile(string name, int size)
        {
            byte[] data = new byte[size];
            // The generator is seeded with the size, so a given size always yields the same bytes.
            // The returned array lets the test compare them with what comes back.
            new Random(size).NextBytes(data);
            File.WriteAllBytes(Path.Combine(local, name), data);
            return data;
        }

        /// <summary>
        /// The rows expect these answer counts: a broadcast gets one per worker, SGETERR one more
        /// than that, a command addressed with * gets one, and the | form gets two.
        /// </summary>
        [Theory]
        [InlineData("#HELLO", StandIn.Workers)]
        [InlineData("#SGETERR", StandIn.Workers + 1)]
        [InlineData("#3*HELLO x", 1)]
        [InlineData("#5|HELLO", 2)]
        public void SendCommand_GetAnswer_WaitsForEachAddressedChannel(string command, int answers)
        {
            object handle = standIn.Open(manager);

            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_SendCommand(handle, command));
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_GetAnswer(handle, out string answer, 3000));
            Assert.Equal(answers, StandIn.Answers(answer));
            // The text after the address must come back echoed behind a channel prefix: for
            // #3*HELLO x the check is |HELLO x plus a newline, and for #5|HELLO it is |HELLO plus
            // a newline.
            Assert.Contains("|" + command.Split('*', '|', '#').Last() + "\n", answer);
            manager.FR_CloseCommunication(handle);
        }

        [Fact]
        public void SendCommandEx_AddressesTheListedChannels()
        {
            object handle = standIn.Open(manager);

            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_SendCommand_Ex(handle, new[] { 3 }, "PING"));
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_GetAnswer(handle, out string answer, 3000));
            // Each addressed channel echoes the command and then a prompt, each behind its number
            // written with two digits.
            Assert.Equal("03|PING\n03|>\n", answer);

            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_SendCommand_Ex(handle, new[] { 1, 2, 3, 4 }, "PING"));
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_GetAnswer(handle, out answer, 3000));
            Assert.Equal(StandIn.Workers, StandIn.Answers(answer));

            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_SendCommand_Ex(handle, new[] { 1, 3 }, "PING"));
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_GetAnswer(handle, out answer, 3000));
            // Channel 1's echo and prompt come whole before channel 3's.
            Assert.Equal("01|PING\n01|>\n03|PING\n03|>\n", answer);

            // A listed command with an argument, to every channel, is answered by 55 too.
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_SendCommand_Ex(handle, new[] { 1, 2, 3, 4 }, "SETLOGLEVEL 3"));
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_GetAnswer(handle, out answer, 3000));
            Assert.EndsWith("55|SETLOGLEVEL 3\n55|>\n", answer);

            // An empty channel list addresses nothing and is refused.
            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_INVALID_COMMAND, manager.FR_SendCommand_Ex(handle, new int[0], "PING"));
            manager.FR_CloseCommunication(handle);
        }

        [Fact]
        public void SendFile_ThenGetFile_GivesTheSameBytes()
        {
            object handle = standIn.Open(manager);
            byte[] data = LocalFile("data.bin", 5000);
            List<int> sent = new List<int>();
            List<int> got = new List<int>();

            // The local copy is deleted between the two calls, so the file compared below can only
            // be the one GetFile wrote. Both progress callbacks must end at 100.
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_SendFile(handle, Path.Combine(local, "data.bin"), "/ROM/", sent.Add));
            File.Delete(Path.Combine(local, "data.bin"));
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_GetFile(handle, "data.bin", local, "BIN", got.Add));

            Assert.Equal(data, File.ReadAllBytes(Path.Combine(local, "data.bin")));
            Assert.Equal(100, sent.Last());
            Assert.Equal(100, got.Last());
            manager.FR_CloseCommunication(handle);
        }

        [Fact]
        public void Transfers_RefuseMissingFilesAndFolders_AndLeaveTheLinkUsable()
        {
            object handle = standIn.Open(manager);

            // Three refusals, each with its own text: a missing local file, a missing destination
            // folder, and a file the device does not have. The PING afterwards checks that the
            // failed transfers leave the link answering commands.
            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_SEND_FILE, manager.FR_SendFile(handle, Path.Combine(local, "none.bin"), "/ROM/", null));
            Assert.StartsWith("Unable to open file", manager.FR_GetLastErrorMessage());
            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_GET_FILE, manager.FR_GetFile(handle, "none.bin", Path.Combine(local, "no folder"), "BIN", null));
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

            // The callback runs once per channel and reports whether the project ran there. A
            // missing project still returns RET_OK overall and reports false for each channel. A
            // channel listed twice is reported once, in the order first listed.
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_RunProject(handle, "demo", new[] { 1, 2, 3, 4 }, 5000, (ch, ok) => calls.Add(ch + ":" + ok)));
            Assert.Equal(new[] { "1:True", "2:True", "3:True", "4:True" }, calls);

            calls.Clear();
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_RunProject(handle, "missing", new[] { 2, 4 }, 5000, (ch, ok) => calls.Add(ch + ":" + ok)));
            Assert.Equal(new[] { "2:False", "4:False" }, calls);

            calls.Clear();
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_RunProject(handle, "demo", new[] { 2, 57, 2 }, 5000, (ch, ok) => calls.Add(ch + ":" + ok)));
            Assert.Equal(new[] { "2:True", "57:True" }, calls);
            manager.FR_CloseCommunication(handle);
        }

        [Fact]
        public void GetActiveChannels_CountsAfreshOnASecondCall()
        {
            object handle = standIn.Open(manager);

            // The handle is either an FR_TCP_Client or an FR_USB_Host, so GetActiveChannels is
            // called on its own type. The broadcast afterwards must still reach every worker,
            // showing that the new count keeps the full channel set.
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, handle is FR_TCP_Client tcp ? tcp.GetActiveChannels() : ((FR_USB_Host)handle).GetActiveChannels());
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_SendCommand(handle, "#HELLO"));
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_GetAnswer(handle, out string answer, 3000));
            Assert.Equal(StandIn.Workers, StandIn.Answers(answer));
            manager.FR_CloseCommunication(handle);
        }

        [Fact]
        public void GetPublicKey_ThenEncryptData()
        {
            object handle = standIn.Open(manager);

            // Encryption needs the programmer's public key, so before FR_GetPublicKey it fails
            // with its own text.
            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_ENCRYPT_DATA, manager.FR_EncryptData(handle, new byte[20], out _, out _));
            Assert.StartsWith("Public key missing", manager.FR_GetLastErrorMessage());

            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_GetPublicKey(handle));
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_EncryptData(handle, new byte[40], out byte[] output, out byte[] header));
            Assert.Equal(48, output.Length);
            Assert.Equal(384, header.Length);
            manager.FR_CloseCommunication(handle);
        }

        [Fact]
        public void Gateway_CommandsAndFilesReachTheirPort()
        {
            object handle = standIn.Open(manager);
            byte[] data = LocalFile("gw.bin", 3000);

            // A command to gateway port 2 is answered on channel 57.
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_SendCommandToAMPlus(handle, 2, "PING"));
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_GetAnswer(handle, out string answer, 3000));
            Assert.Equal("57|PING\n57|>\n", answer);

            // The file is sent to port 1 and read back from port 1. Port 3 does not have it, so
            // reading it from there fails.
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_SendFileToAMPlus(handle, Path.Combine(local, "gw.bin"), "BIN", 1, null));
            File.Delete(Path.Combine(local, "gw.bin"));
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_GetFileFromAMPlus(handle, "gw.bin", local, "BIN", 1, null));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(local, "gw.bin")));
            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_GET_FILE, manager.FR_GetFileFromAMPlus(handle, "gw.bin", local, "BIN", 3, null));

            // Ports outside 1..8 are refused with the same text for commands and for files.
            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND, manager.FR_SendCommandToAMPlus(handle, 9, "PING"));
            Assert.Equal("Invalid AMPlus port number. Must be between 1 and 8.", manager.FR_GetLastErrorMessage());
            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_SEND_FILE, manager.FR_SendFileToAMPlus(handle, Path.Combine(local, "gw.bin"), "BIN", 0, null));
            Assert.Equal("Invalid AMPlus port number. Must be between 1 and 8.", manager.FR_GetLastErrorMessage());
            manager.FR_CloseCommunication(handle);
        }
    }
}
