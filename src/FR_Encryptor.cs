using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ALLAVIK
{
    /// <summary>
    /// Wraps a fresh AES key and IV with the device's RSA public key for each transfer, and also
    /// keeps one chained AES-CBC session for dynamic memory writes.
    /// </summary>
    internal class FR_Encryptor : IDisposable
    {
        #region Private data

        private Aes myAesObj;
        private RSA myRsaObj;

        // Dynamic memory session state.
        private byte[] sessionKey;
        /// <summary>
        /// Only EncryptDynMem updates this after BeginDynMemSession sets it. Each chunk writes its
        /// last ciphertext block here, so chunks must be encrypted in the order the device receives
        /// them.
        /// </summary>
        private byte[] sessionIv;
        private byte[] sessionHeader;
        private bool isSessionActive;

        #endregion

        #region public interface

        /// <summary>
        /// Hold public key
        /// </summary>
        public string PublicKey { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public FR_Encryptor()
        {
            myAesObj = Aes.Create();
            // With no padding the cipher adds nothing, so input must be a multiple of 16 bytes.
            // GetRandomPadded makes sure of this, and ciphertext length equals padded plaintext
            // length.
            myAesObj.Padding = PaddingMode.None;
            myRsaObj = RSA.Create();
            PublicKey = string.Empty;
            isSessionActive = false;
        }

        /// <summary>
        /// Encrypt buffer of data and return a new buffer
        /// </summary>
        /// <param name="input">array of data to be encrypted</param>
        /// <param name="header">header creted with encryption data</param>
        /// <returns>ALLAVIK_ERRORS</returns>
        public ALLAVIK_ERRORS Encrypt(byte[] input, out byte[] output, out byte[] header)
        {
            output = null;
            header = null;

            // Force AES key material to be sent on every file encryption.
            ResetDynMemSession();
            myAesObj.GenerateKey();
            myAesObj.GenerateIV();

            if (input is null || input.Length < 1)
            {
                return ALLAVIK_ERRORS.RET_ERR_ENCRYPT_INVALID_DATA;
            }
            byte[] dataWithRandomPadding = GetRandomPadded(input);

            using (MemoryStream memStream = new MemoryStream())
            {
                using (ICryptoTransform encryptor = myAesObj.CreateEncryptor(myAesObj.Key, myAesObj.IV))
                using (CryptoStream cryptoStream = new CryptoStream(memStream, encryptor, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(dataWithRandomPadding, 0, dataWithRandomPadding.Length);
                    cryptoStream.FlushFinalBlock();
                }
                output = memStream.ToArray();
            }

            // The header plaintext is key followed by IV. With the default 256-bit key that is 32
            // + 16 = 48 bytes. The RSA output is as long as the modulus, e.g. 256 bytes for a
            // 2048-bit key.
            byte[] headerData = new byte[myAesObj.Key.Length + myAesObj.IV.Length];
            Buffer.BlockCopy(myAesObj.Key, 0, headerData, 0, myAesObj.Key.Length);
            Buffer.BlockCopy(myAesObj.IV, 0, headerData, myAesObj.Key.Length, myAesObj.IV.Length);
            header = myRsaObj.Encrypt(headerData, RSAEncryptionPadding.Pkcs1);

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Encrypt buffer of data and return a new buffer
        /// </summary>
        /// <param name="input">array of data to be encrypted</param>
        /// <param name="header">header creted with encryption data</param>
        /// <param name="aes">AES key array</param>
        /// <param name="IV">AES IV array</param>
        /// <returns>ALLAVIK_ERRORS</returns>
        public ALLAVIK_ERRORS Encrypt(byte[] input, out byte[] output, out byte[] header, out byte[] aes, out byte[] IV)
        {
            output = null;
            header = null;
            aes = null;
            IV = null;

            ResetDynMemSession();

            if (input is null || input.Length < 1)
            {
                return ALLAVIK_ERRORS.RET_ERR_ENCRYPT_INVALID_DATA;
            }

            myAesObj.GenerateKey();
            myAesObj.GenerateIV();

            // The caller gets the raw AES key and IV alongside the RSA-wrapped header.
            aes = myAesObj.Key;
            IV = myAesObj.IV;

            byte[] dataWithRandomPadding = GetRandomPadded(input);

            using (MemoryStream memStream = new MemoryStream())
            {
                using (ICryptoTransform encryptor = myAesObj.CreateEncryptor(myAesObj.Key, myAesObj.IV))
                using (CryptoStream cryptoStream = new CryptoStream(memStream, encryptor, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(dataWithRandomPadding, 0, dataWithRandomPadding.Length);
                    cryptoStream.FlushFinalBlock();
                }
                output = memStream.ToArray();
            }

            byte[] headerData = new byte[myAesObj.Key.Length + myAesObj.IV.Length];
            Buffer.BlockCopy(myAesObj.Key, 0, headerData, 0, myAesObj.Key.Length);
            Buffer.BlockCopy(myAesObj.IV, 0, headerData, myAesObj.Key.Length, myAesObj.IV.Length);
            header = myRsaObj.Encrypt(headerData, RSAEncryptionPadding.Pkcs1);

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Start dynamic memory encryption session, generate AES material
        /// and return the corresponding encrypted header.
        /// </summary>
        /// <param name="header">encrypted session header</param>
        /// <returns>ALLAVIK_ERRORS</returns>
        public ALLAVIK_ERRORS BeginDynMemSession(out byte[] header)
        {
            header = null;

            // Only the PublicKey property is checked here. The RSA object is loaded separately
            // through ImportPublicKey.
            if (string.IsNullOrEmpty(PublicKey))
            {
                return ALLAVIK_ERRORS.RET_ERR_ENCRYPT_MISSING_PUBLIC_KEY;
            }

            ResetDynMemSession();

            myAesObj.GenerateKey();
            myAesObj.GenerateIV();

            byte[] headerData = new byte[myAesObj.Key.Length + myAesObj.IV.Length];
            Buffer.BlockCopy(myAesObj.Key, 0, headerData, 0, myAesObj.Key.Length);
            Buffer.BlockCopy(myAesObj.IV, 0, headerData, myAesObj.Key.Length, myAesObj.IV.Length);

            try
            {
                sessionHeader = myRsaObj.Encrypt(headerData, RSAEncryptionPadding.Pkcs1);
                // The session keeps its own copies, and the caller gets a copy of the header. A
                // later reset zeroes the stored arrays without touching what the caller holds, and
                // key generation on myAesObj does not change the session key.
                sessionKey = (byte[])myAesObj.Key.Clone();
                sessionIv = (byte[])myAesObj.IV.Clone();
                header = (byte[])sessionHeader.Clone();
                isSessionActive = true;
            }
            catch (Exception)
            {
                // A failed RSA wrap leaves no partial session behind.
                ResetDynMemSession();
                return ALLAVIK_ERRORS.RET_ERR_DYNMEM_BEGIN_ENCRYPTION;
            }

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Encrypt one dynamic memory command chunk with the active dynamic memory session.
        /// AES-CBC is chained across chunks: after each chunk the IV is updated to the
        /// last ciphertext block, so the next chunk is encrypted with the continuation
        /// IV.
        /// </summary>
        /// <param name="input">plaintext data to encrypt</param>
        /// <param name="output">encrypted data</param>
        /// <returns>ALLAVIK_ERRORS</returns>
        public ALLAVIK_ERRORS EncryptDynMem(byte[] input, out byte[] output)
        {
            output = null;

            if (!isSessionActive)
            {
                return ALLAVIK_ERRORS.RET_ERR_DYNMEM_SESSION_NOT_ACTIVE;
            }

            // Each chunk is padded and encrypted on its own, and the last block is carried forward
            // as the IV. For example, a 40-byte chunk pads to 48 bytes, and ciphertext bytes
            // 32..47 become the next IV.
            if (sessionKey is null || sessionIv is null || sessionKey.Length == 0 || sessionIv.Length == 0)
            {
                return ALLAVIK_ERRORS.RET_ERR_DYNMEM_SESSION_NOT_ACTIVE;
            }

            if (input is null || input.Length < 1)
            {
                return ALLAVIK_ERRORS.RET_ERR_ENCRYPT_INVALID_DATA;
            }

            byte[] dataWithRandomPadding = GetRandomPadded(input);

            try
            {
                using (MemoryStream memStream = new MemoryStream())
                {
                    using (ICryptoTransform encryptor = myAesObj.CreateEncryptor(sessionKey, sessionIv))
                    using (CryptoStream cryptoStream = new CryptoStream(memStream, encryptor, CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(dataWithRandomPadding, 0, dataWithRandomPadding.Length);
                        cryptoStream.FlushFinalBlock();
                    }
                    output = memStream.ToArray();
                }

                // Chain: next chunk uses the last ciphertext block as its IV.
                if (output.Length < 16)
                {
                    return ALLAVIK_ERRORS.RET_ERR_DYNMEM_ENCRYPT_DATA;
                }
                // The 16 here is the AES block size. The IV array is overwritten in place, so the
                // session stays valid for the next call.
                Buffer.BlockCopy(output, output.Length - 16, sessionIv, 0, 16);
            }
            catch (Exception)
            {
                return ALLAVIK_ERRORS.RET_ERR_DYNMEM_ENCRYPT_DATA;
            }

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Reset current dynamic memory session and clear all related settings.
        /// </summary>
        /// <returns>ALLAVIK_ERRORS</returns>
        public ALLAVIK_ERRORS ResetDynMemSession()
        {
            try
            {
                // Key, IV and header are zeroed before being dropped. Calling this with no session
                // active is harmless because ClearBytes skips null.
                ClearBytes(sessionKey);
                ClearBytes(sessionIv);
                ClearBytes(sessionHeader);

                sessionKey = null;
                sessionIv = null;
                sessionHeader = null;
                isSessionActive = false;
            }
            catch (Exception)
            {
                return ALLAVIK_ERRORS.RET_ERR_DYNMEM_RESET_ENCRYPTION;
            }

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Try to import the PEM formatted RSA public key
        /// </summary>
        /// <param name="pk">PEM formatted RSA public key</param>
        /// <returns>ALLAVIK_ERRORS</returns>
        public ALLAVIK_ERRORS ImportPublicKey(string pk)
        {
            try
            {
                // On failure the previously imported key, if any, stays in the RSA object.
                myRsaObj.ImportFromPem(pk);
            }
            catch (Exception)
            {
                return ALLAVIK_ERRORS.RET_ERR_GET_PUBLIC_KEY;
            }

            return ALLAVIK_ERRORS.RET_OK;
        }

        ///<summary>
        /// Clear private data 
        ///</summary>
        public void Dispose()
        {
            // The session arrays are zeroed first, while they are still referenced, before the
            // algorithm objects are cleared.
            ResetDynMemSession();
            myAesObj.Clear();
            myRsaObj.Clear();
            PublicKey = null;
        }

        #endregion

        #region private methods

        /// <summary>
        /// @brief add a random padding to a byte array.
        /// @param input byte array
        /// @return a new byte array with random padding (16 bytes)
        /// </summary> 
        private static byte[] GetRandomPadded(byte[] input)
        {
            byte[] output;

            // Rounds up to the next multiple of 16 and fills the tail with random bytes. For
            // example, 20 bytes become 32, with bytes 20..31 random. An input already a multiple
            // of 16 is returned as the same array with no extra block.
            if (input.Length % 16 > 0)
            {
                output = new byte[(input.Length / 16 + 1) * 16];
                FillRandom(output);
                Array.Copy(input, output, input.Length);
            }
            else
            {
                output = input;
            }

            return output;
        }

        private static void FillRandom(byte[] data)
        {
            // Called once per padded buffer, with a new generator each time.
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(data);
            }
        }

        private static void ClearBytes(byte[] data)
        {
            if (data != null)
            {
                Array.Clear(data, 0, data.Length);
            }
        }

        #endregion
    }
}
