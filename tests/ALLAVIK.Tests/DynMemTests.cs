using ALLAVIK;
using Xunit;

namespace ALLAVIK.Tests
{
    public sealed class DynMemStandIn : StandIn
    {
        public DynMemStandIn() : base("127.0.0.4") { }
    }

    /// <summary>
    /// The dynamic-memory encryption entries of ComManager.
    /// </summary>
    public class DynMemTests : IClassFixture<DynMemStandIn>
    {
        private readonly DynMemStandIn standIn;
        private readonly ComManager manager = new ComManager();

        public DynMemTests(DynMemStandIn standIn)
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
            // Equal chunks under one key: only the chain makes even their first blocks differ.
            Assert.NotEqual(first.Take(16), second.Take(16));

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
    }
}
