using System.Security.Cryptography;
using ALLAVIK;
using Xunit;

namespace ALLAVIK.Tests
{
    /// <summary>
    /// FR_Encryptor's chained dynamic-memory session, read back with the private key.
    /// </summary>
    public class EncryptorRuleTests
    {
        [Fact]
        public void DynMemSession_ChainsEachChunkOnTheLastBlockOfTheOneBefore()
        {
            using RSA rsa = RSA.Create(3072);
            using FR_Encryptor encryptor = new FR_Encryptor();
            encryptor.PublicKey = rsa.ExportSubjectPublicKeyInfoPem();
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, encryptor.ImportPublicKey(encryptor.PublicKey));
            byte[] first = Enumerable.Range(0, 40).Select(i => (byte)i).ToArray();
            byte[] second = Enumerable.Range(100, 20).Select(i => (byte)i).ToArray();

            Assert.Equal(ALLAVIK_ERRORS.RET_OK, encryptor.BeginDynMemSession(out byte[] header));
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, encryptor.EncryptDynMem(first, out byte[] firstOut));
            Assert.Equal(ALLAVIK_ERRORS.RET_OK, encryptor.EncryptDynMem(second, out byte[] secondOut));

            byte[] keyAndIv = rsa.Decrypt(header, RSAEncryptionPadding.Pkcs1);
            using Aes aes = Aes.Create();
            aes.Key = keyAndIv.Take(32).ToArray();
            byte[] iv = keyAndIv.Skip(32).ToArray();
            Assert.Equal(first, aes.DecryptCbc(firstOut, iv, PaddingMode.None).Take(40));
            Assert.Equal(second, aes.DecryptCbc(secondOut, firstOut[^16..], PaddingMode.None).Take(20));

            Assert.Equal(ALLAVIK_ERRORS.RET_OK, encryptor.ResetDynMemSession());
            Assert.Equal(ALLAVIK_ERRORS.RET_ERR_DYNMEM_SESSION_NOT_ACTIVE, encryptor.EncryptDynMem(first, out _));
        }
    }
}
