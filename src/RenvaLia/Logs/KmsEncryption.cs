/*
 * Encrypts a file with a fresh data key from AWS KMS on each Transform call. getDataKey asks KMS
 * for an AES-256 data key and keeps both its plaintext bytes and the base64 of its encrypted form.
 * Transform encrypts the input file with AES in CBC mode using the plaintext key, then overwrites
 * that key when the EncryptionKeys wrapper is disposed. The returned dictionary holds the client's
 * region and the encrypted key. Disposing this object disposes the KMS client passed in.
 */
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Security.Cryptography;
using Amazon.KeyManagementService;
using Amazon.KeyManagementService.Model;
using System;
using AlbeRix.Logs;

namespace RenvaLia.Logs
{
    public class KmsEncryption : IFileTransform, IDisposable
    {
        /// <summary>
        /// Pairs the plaintext data key with its base64 KMS-encrypted form; the plaintext array is
        /// overwritten on Dispose, so it must not be used after the using block in Transform ends.
        /// </summary>
        private class EncryptionKeys : IDisposable
        {
            public readonly byte[] plaintextKey;
            public readonly string encryptedKey;

            public EncryptionKeys(byte[] plaintextKey, string encryptedKey)
            {
                this.plaintextKey = plaintextKey;
                this.encryptedKey = encryptedKey;
            }

            public void Dispose()
            {
                // Attempt to clear the memory while disposing
                for (int i = 0; i < plaintextKey.Length; ++i)
                {
                    plaintextKey[i] = default(byte);
                }
            }
        }

        private readonly IAmazonKeyManagementService client;
        private readonly string keyId;

        /// <summary>
        /// The client is owned from here on: Dispose disposes it.
        /// </summary>
        public KmsEncryption(IAmazonKeyManagementService client, string keyId)
        {
            this.client = client;
            this.keyId = keyId;
        }

        public void Dispose()
        {
            this.client?.Dispose();
        }

        private EncryptionKeys getDataKey()
        {
            GenerateDataKeyRequest request = new GenerateDataKeyRequest();
            request.KeyId = this.keyId;
            request.KeySpec = DataKeySpec.AES_256;
            GenerateDataKeyResponse response = client.GenerateDataKey(request);
            // A non-OK status throws before Transform opens any file, so no output file is
            // created.
            if (response.HttpStatusCode != HttpStatusCode.OK)
            {
                throw new System.Exception("Bad KMS response");
            }

            // ToArray copies the response MemoryStream contents into new arrays.
            string encryptedKeyBase64 = System.Convert.ToBase64String(response.CiphertextBlob.ToArray());
            return new EncryptionKeys(response.Plaintext.ToArray(), encryptedKeyBase64);
        }

        private static ICryptoTransform CreateCryptoTransform(byte[] key)
        {
            using (var aes = new AesCryptoServiceProvider())
            {
                aes.BlockSize = 128;
                aes.IV = new byte[16];
                // KeySize is set before Key because setting KeySize clears any key already
                // assigned; the key must be 32 bytes, matching the AES_256 spec requested from
                // KMS.
                aes.KeySize = 256;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = key;
                aes.Mode = CipherMode.CBC;

                return aes.CreateEncryptor();
            }
        }

        /// <summary>
        /// Transforms takes a file and encrypts it using a KMS generated data key.
        /// It will return the encrypted data key and the region it was encrypted with
        /// which should be passed to the decryptor later for decrypting.
        /// </summary>
        public Dictionary<string, string> Transform(string plainTextFile, string encryptedFile)
        {
            // A new data key is requested for every call and cleared when this block exits.
            using (EncryptionKeys keys = getDataKey())
            {
                FileStream encryptedStream = null;
                try
                {
                    // FileMode.Create truncates an existing output file. The output is opened
                    // before the input, so if opening the input or building the transform throws,
                    // the finally block disposes it.
                    encryptedStream = new FileStream(encryptedFile, FileMode.Create, FileAccess.Write);
                    using (FileStream plainTextStream = new FileStream(plainTextFile, FileMode.Open, FileAccess.Read))
                    {
                        using (ICryptoTransform transform = CreateCryptoTransform(keys.plaintextKey))
                        {
                            // Make CryptoStream own our stream to avoid double dispose
                            using (var encrypted = new CryptoStream(encryptedStream, transform, CryptoStreamMode.Write))
                            {
                                // From this point the CryptoStream owns the file stream; nulling
                                // the local keeps the finally block from disposing it a second
                                // time.
                                encryptedStream = null; // Ownership: encrypted should dispose encryptedStream
                                // Disposing the CryptoStream at the end of this block writes the
                                // final padded block before closing the file.
                                plainTextStream.CopyTo(encrypted);
                            }
                        }
                    }
                }
                finally
                {
                    encryptedStream?.Dispose();
                }
                // Built only after the streams are closed, so the output file is complete when the
                // caller receives the key.
                return new Dictionary<string, string> {
                    {"region", this.client.Config.RegionEndpoint.SystemName},
                    {"key", keys.encryptedKey}
                };
            }
        }
    }
}
