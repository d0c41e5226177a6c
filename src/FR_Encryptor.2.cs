using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace ALLAVIK
{
    internal class FR_Encryptor : IDisposable
    {
        private Aes myAesObj;

        private RSA myRsaObj;

        public string PublicKey { get; set; }

        public FR_Encryptor()
        {
            myAesObj = Aes.Create();
            // Disabling padding is what makes the output length predictable. See the block
            // rounding in Encrypt.
            myAesObj.Padding = PaddingMode.None;
            myRsaObj = RSA.Create();
            PublicKey = string.Empty;
        }

        public ALLAVIK_ERRORS Encrypt(byte[] input, out byte[] output, out byte[] header)
        {
            output = null;
            header = null;
            // Sized before new keys are generated. This holds only because GenerateKey and
            // GenerateIV keep the key and IV lengths.
            byte[] header_data = new byte[myAesObj.Key.Length + myAesObj.IV.Length];
            Random rnd;

            // Generate a new Key and IV
            myAesObj.GenerateKey();

            myAesObj.GenerateIV();

            // Here the key and IV are regenerated even when the input is rejected.
            if (input == null || input.Length < 1)
                return ALLAVIK_ERRORS.RET_ERR_ENCRYPT_INVALID_DATA;

            // Add random padding as the real AES_256 padding is not reliable in getting the exact byte size of the input stream
            byte[] newBuffer;
            
            // PaddingMode.None makes the transform accept only whole 16-byte blocks, otherwise
            // FlushFinalBlock throws. Input is therefore rounded up with random filler, e.g. 20
            // bytes become 32 (20/16+1 = 2 blocks). Input that is already a multiple, e.g. 32
            // bytes, is encrypted as it stands.
            if (input.Length % 16 > 0)
            {
                newBuffer = new byte[(input.Length / 16 + 1)*16];
                rnd = new Random();
                rnd.NextBytes(newBuffer);
                Array.Copy(input, newBuffer, input.Length);
            }
            else
            {
                newBuffer = input;
            }

            // Create a new MemoryStream using the passed array as buffer and encrypt the data
            using (MemoryStream encStream = new MemoryStream())
            {
                using (ICryptoTransform encryptor = myAesObj.CreateEncryptor(myAesObj.Key,myAesObj.IV))
                using (CryptoStream csEncrypt = new CryptoStream(encStream, encryptor, CryptoStreamMode.Write))
                {
                    csEncrypt.Write(newBuffer, 0, newBuffer.Length);

                    csEncrypt.FlushFinalBlock();
                }

                // With no padding mode the ciphertext is exactly as long as the rounded-up buffer,
                // e.g. 32 bytes for a 20-byte input. The receiver needs the original length from
                // elsewhere to drop the filler.
                output = encStream.ToArray();
            }

            // Prepare for RSA Header encryption
            Buffer.BlockCopy(myAesObj.Key, 0, header_data, 0, myAesObj.Key.Length);

            // The header is the key followed by the IV. With the default 256-bit key that is 32 +
            // 16 = 48 bytes, and that order must match what the receiver splits.
            Buffer.BlockCopy(myAesObj.IV, 0, header_data, myAesObj.Key.Length, myAesObj.IV.Length);

            // This uses whatever key myRsaObj holds: the one from ImportPublicKey if it succeeded,
            // otherwise the key pair RSA.Create made in the constructor.
            header = myRsaObj.Encrypt(header_data, RSAEncryptionPadding.Pkcs1);

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Same as the overload above, but it also hands back the raw AES key and IV. Input is
        /// checked before new keys are generated, so rejected input leaves the current key
        /// untouched.
        /// </summary>
        public ALLAVIK_ERRORS Encrypt(byte[] input, out byte[] output, out byte[] header, out byte[] aes, out byte[] IV)
        {
            output = null;
            header = null;
            aes = null;
            IV = null;
            byte[] header_data = new byte[myAesObj.Key.Length + myAesObj.IV.Length];
            Random rnd;

            if (input == null || input.Length < 1)
                return ALLAVIK_ERRORS.RET_ERR_ENCRYPT_INVALID_DATA;

            // Generate a new Key and IV
            myAesObj.GenerateKey();

            myAesObj.GenerateIV();

            aes = myAesObj.Key;

            IV = myAesObj.IV;

            // Add random padding as the real AES_256 padding is not reliable in getting the exact byte size of the input stream
            byte[] newBuffer;

            if (input.Length % 16 > 0)
            {
                newBuffer = new byte[(input.Length / 16 + 1) * 16];
                rnd = new Random();
                rnd.NextBytes(newBuffer);
                Array.Copy(input, newBuffer, input.Length);
            }
            else
            {
                newBuffer = input;
            }

            // Create a new MemoryStream using the passed array as buffer and encrypt the data
            using (MemoryStream encStream = new MemoryStream())
            {
                using (ICryptoTransform encryptor = myAesObj.CreateEncryptor(myAesObj.Key, myAesObj.IV))
                using (CryptoStream csEncrypt = new CryptoStream(encStream, encryptor, CryptoStreamMode.Write))
                {
                    csEncrypt.Write(newBuffer, 0, newBuffer.Length);

                    csEncrypt.FlushFinalBlock();
                }

                output = encStream.ToArray();
            }

            // Prepare for RSA Header encryption
            Buffer.BlockCopy(myAesObj.Key, 0, header_data, 0, myAesObj.Key.Length);

            Buffer.BlockCopy(myAesObj.IV, 0, header_data, myAesObj.Key.Length, myAesObj.IV.Length);

            header = myRsaObj.Encrypt(header_data, RSAEncryptionPadding.Pkcs1);

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Loads a PEM public key into the RSA object used for header encryption. Any parse failure
        /// maps to RET_ERR_GET_PUBLIC_KEY, and the previous key stays in use.
        /// </summary>
        public ALLAVIK_ERRORS ImportPublicKey(string pk)
        {
            try
            {
                myRsaObj.ImportFromPem(pk);
            }
            catch (Exception)
            {
                return ALLAVIK_ERRORS.RET_ERR_GET_PUBLIC_KEY;
            }

            return ALLAVIK_ERRORS.RET_OK;
        }

        /// <summary>
        /// Clears the key material of both algorithms. The object must not be used to encrypt
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            myAesObj.Clear();

            myRsaObj.Clear();

            PublicKey = null;
        }
    }
}
