using Amazon.KeyManagementService.Model;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;

namespace AlbeRix.Logs
{
    /// <summary>
    /// Encrypts a file with a new KMS data key on every call; the wrapped key and region come back
    /// to the caller instead of being written into the file.
    /// </summary>
    class KmsEncryption: IFileTransform, IDisposable
    {
        /// <summary>
        /// The KMS client to use to make encryption related calls to.
        /// </summary>
        private readonly Amazon.KeyManagementService.IAmazonKeyManagementService client;

        /// <summary>
        /// The ID of the key we will be using to encrypt our data and trying to decrypt.
        /// </summary>
        private readonly string keyId;

        /// <summary>
        /// The KmsEncryption constructor.
        /// </summary>
        /// <param name="client">The KMS client to use for encryption related calls.</param>
        /// <param name="keyId">The ID of the key we want to encrypt with.</param>
        public KmsEncryption(Amazon.KeyManagementService.IAmazonKeyManagementService client, string keyId)
        {
            this.client = client;
            this.keyId = keyId;
        }

        /// <summary>
        /// Dispose the client when the file is closed
        /// </summary>
        public void Dispose()
        {
            // The constructor accepts a null client, so Dispose checks for one before disposing
            // it.
            if (client != null)
            {
                client.Dispose();
            }
        }

        /// <summary>
        /// Generates a new data key with a call to GenerateDataKey through the KMS client.
        /// </summary>
        /// <returns>
        /// The plaintext key and the base64 encoded encrypted key.
        /// </returns>
        /// <exception cref="Exception">Thrown if there was a bad response from KMS.</exception>
        private EncryptionKeys getDataKey()
        {
            GenerateDataKeyRequest dataKeyRequest = new GenerateDataKeyRequest();
            dataKeyRequest.KeyId = keyId;
            dataKeyRequest.KeySpec = Amazon.KeyManagementService.DataKeySpec.AES_256;
            GenerateDataKeyResponse dataKeyResponse = client.GenerateDataKey(dataKeyRequest);

            // Any status other than OK throws before a key object exists, so no plaintext key is
            // handed out.
            if (dataKeyResponse.HttpStatusCode != HttpStatusCode.OK)
            {
                throw new Exception("Bad KMS response");
            }

            // Base64 lets the wrapped key go into the string-to-string dictionary that Transform
            // returns.
            string encryptedKey = Convert.ToBase64String(dataKeyResponse.CiphertextBlob.ToArray());

            return new EncryptionKeys(dataKeyResponse.Plaintext.ToArray(), encryptedKey);
        }

        private class EncryptionKeys : IDisposable
        {
            /// <summary>
            /// The plaintext data encryption key.
            /// </summary>
            public readonly byte[] plaintextKey;

            /// <summary>
            /// The ciphertext data encryption key as a base64 encoded string.
            /// </summary>
            public readonly string encryptedKey;

            public EncryptionKeys(byte[] plaintextKey, string encryptedKey)
            {
                this.plaintextKey = plaintextKey;
                this.encryptedKey = encryptedKey;
            }

            /// <summary>
            /// Zeroes the caller's array in place, so this must run only after encryption has
            /// finished with the key.
            /// </summary>
            public void Dispose()
            {
                // Safest to clear this since its a security risk
                for(int i = 0; i<plaintextKey.Length; i++)
                {
                    plaintextKey[i] = 0;
                }
            }
        }

        /// <summary>
        /// Create an AES encryptor. Must be disposed after use!
        /// </summary>
        /// <param name="key">The key with which to encrypt our file.</param>
        /// <returns>
        /// A CryptoTransform to use with a CryptoStream to obtain the encrypted stream.
        /// </returns>
        private static ICryptoTransform CreateCryptoTransform(byte[] key)
        {
            // Disposing the provider does not cover the returned encryptor; the caller disposes
            // that separately.
            using (AesCryptoServiceProvider csp = new AesCryptoServiceProvider())
            {
                csp.BlockSize = 128;
                csp.IV = new byte[16];//IV blocks must all zeroes
                // 256 bits matches the AES_256 data key spec, a 32-byte key.
                csp.KeySize = 256;
                // PKCS7 always adds padding to a whole 16-byte block: a 100-byte file encrypts to
                // 112 bytes, and a 96-byte file also becomes 112.
                csp.Padding = PaddingMode.PKCS7;
                csp.Key = key;
                csp.Mode = CipherMode.CBC;

                return csp.CreateEncryptor();
            }
        }

        /// <summary>
        /// Uses KMS to encrypt a plain text file and writes the encrypted
        /// version to a separate desired location.
        /// </summary>
        /// <param name="plainTextFile">Path to file that will be encrypted.</param>
        /// <param name="encryptedFile">Path (including filename) for the encrypted version of the plainTextFile.</param>
        /// <returns>
        /// A dictionary containing the transform's method specific info.
        /// </returns>
        public Dictionary<String, String> Transform(string plainTextFile, string encryptedFile)
        {
            // Dispose zeroes the plaintext key when this block ends, including when an exception
            // leaves it.
            using (EncryptionKeys keys = getDataKey())
            {
                using (FileStream encryptedOutputStream = new FileStream(encryptedFile, FileMode.Create, FileAccess.Write))
                using (FileStream plaintextInputStream = new FileStream(plainTextFile, FileMode.Open, FileAccess.Read))
                using (ICryptoTransform transform = CreateCryptoTransform(keys.plaintextKey))
                using (CryptoStream cryptoStream = new CryptoStream(encryptedOutputStream, transform, CryptoStreamMode.Write))
                //Runs encryption on our plain file
                {
                    // Closing the CryptoStream at the end of this block writes the final padded
                    // block, so the file is complete before the dictionary is returned.
                    plaintextInputStream.CopyTo(cryptoStream);
                }

                // The region and wrapped key are what KMS needs later to recover the data key.
                return new Dictionary<string, string>()
                {
                    {"region", client.Config.RegionEndpoint.SystemName },
                    {"key", keys.encryptedKey }
                };
            }
        }
    }
}
