using ALLAVIK;
using Xunit;

namespace ALLAVIK.Tests
{
    public sealed class EntryStandIn : StandIn
    {
        public EntryStandIn() : base("127.0.0.4") { }
    }

    /// <summary>
    /// The dynamic-memory encryption and gateway entries of ComManager, on LAN.
    /// </summary>
    public class HandleEntryTests : IClassFixture<EntryStandIn>
    {
        private readonly EntryStandIn standIn;
        private readonly ComManager manager = new ComManager();

        public HandleEntryTests(EntryStandIn standIn)
        {
            this.standIn = standIn;
        }

        [Fact]
        public void DynMem_ChainsChunksUntilReset()
        {
            object handle = standIn.Open(manager);

            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_DYNMEM_BEGIN_ENCRYPTION, manager.FR_DynMemBeginEncryption(handle, out _));
            Assert.StartsWith("Public key missing", manager.FR_GetLastErrorMessage());

            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_GetPublicKey(handle));
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_DynMemBeginEncryption(handle, out byte[] header));
            Assert.Equal(384, header.Length);
            byte[] chunk = new byte[40];
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_DynMemEncryptData(handle, chunk, out byte[] first));
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_DynMemEncryptData(handle, chunk, out byte[] second));
            Assert.Equal(48, first.Length);
            Assert.Equal(48, second.Length);
            Assert.NotEqual(first, second);

            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_DynMemResetEncryption(handle));
            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_DYNMEM_ENCRYPT_DATA, manager.FR_DynMemEncryptData(handle, chunk, out _));
            Assert.Equal("Dynamic memory encryption session not active. Set header first.", manager.FR_GetLastErrorMessage());
            manager.FR_CloseCommunication(handle);
        }

        [Fact]
        public void DynMem_SessionEndsWhenAHeaderCommandIsSent()
        {
            object handle = standIn.Open(manager);
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_GetPublicKey(handle));
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_DynMemBeginEncryption(handle, out _));

            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_SendCommand(handle, "#55*DynMemSetHeader 00ff"));
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_GetAnswer(handle, out _, 3000));

            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_DYNMEM_ENCRYPT_DATA, manager.FR_DynMemEncryptData(handle, new byte[16], out _));
            manager.FR_CloseCommunication(handle);
        }

        [Fact]
        public void Gateway_CommandsAndFilesReachTheirPort()
        {
            object handle = standIn.Open(manager);
            string local = Directory.CreateTempSubdirectory("gateway").FullName;
            byte[] data = new byte[3000];
            new Random(6).NextBytes(data);
            File.WriteAllBytes(Path.Combine(local, "gw.bin"), data);

            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_SendCommandToAMPlus(handle, 2, "PING"));
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_GetAnswer(handle, out string answer, 3000));
            Assert.Equal("57|PING\n57|>\n", answer);

            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_SendFileToAMPlus(handle, Path.Combine(local, "gw.bin"), "BIN", 1, null));
            File.Delete(Path.Combine(local, "gw.bin"));
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, manager.FR_GetFileFromAMPlus(handle, "gw.bin", local, "BIN", 1, null));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(local, "gw.bin")));
            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_GET_FILE, manager.FR_GetFileFromAMPlus(handle, "gw.bin", local, "BIN", 3, null));

            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_SEND_COMMAND, manager.FR_SendCommandToAMPlus(handle, 9, "PING"));
            Assert.Equal("Invalid AMPlus port number. Must be between 1 and 8.", manager.FR_GetLastErrorMessage());
            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_SEND_FILE, manager.FR_SendFileToAMPlus(handle, Path.Combine(local, "gw.bin"), "BIN", 0, null));
            Assert.Equal("Invalid AMPlus port number. Must be between 1 and 8.", manager.FR_GetLastErrorMessage());
            manager.FR_CloseCommunication(handle);
        }
    }
}
