// Replacement of the Amazon SDK's KMS client (the SDK is not used; see README, stubs/): data keys are made
// locally and encrypted with a master key per key id, kept in kms-keys.json in the store folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Amazon.KeyManagementService.Model;
using Amazon.Runtime;
using Newtonsoft.Json;

namespace Amazon.KeyManagementService
{
    public enum DataKeySpec
    {
        AES_128,
        AES_256
    }

    public class AmazonKeyManagementServiceConfig
    {
        public RegionEndpoint RegionEndpoint { get; set; }
    }

    public interface IAmazonKeyManagementService : IDisposable
    {
        AmazonKeyManagementServiceConfig Config { get; }

        GenerateDataKeyResponse GenerateDataKey(GenerateDataKeyRequest request);
    }

    public class AmazonKeyManagementServiceClient : IAmazonKeyManagementService
    {
        private static readonly object LOCK = new object();

        public AmazonKeyManagementServiceConfig Config { get; }

        public AmazonKeyManagementServiceClient(BELLATIACredentials credentials, RegionEndpoint region)
        {
            Config = new AmazonKeyManagementServiceConfig { RegionEndpoint = region };
        }

        /// <summary>
        /// A new data key, in plain and encrypted with the key id's master key (made at its first use).
        /// </summary>
        public GenerateDataKeyResponse GenerateDataKey(GenerateDataKeyRequest request)
        {
            byte[] plaintext = new byte[request.KeySpec == DataKeySpec.AES_128 ? 16 : 32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(plaintext);
            }
            using (Aes aes = MasterKey(request.KeyId))
            using (MemoryStream blob = new MemoryStream())
            {
                byte[] keyId = System.Text.Encoding.UTF8.GetBytes(request.KeyId);
                blob.WriteByte((byte)keyId.Length);
                blob.Write(keyId, 0, keyId.Length);
                blob.Write(aes.IV, 0, aes.IV.Length);
                byte[] encrypted = aes.CreateEncryptor().TransformFinalBlock(plaintext, 0, plaintext.Length);
                blob.Write(encrypted, 0, encrypted.Length);
                return new GenerateDataKeyResponse
                {
                    KeyId = request.KeyId, Plaintext = new MemoryStream(plaintext), CiphertextBlob = new MemoryStream(blob.ToArray())
                };
            }
        }

        private static Aes MasterKey(string keyId)
        {
            lock (LOCK)
            {
                string file = Path.Combine(StubStore.Root, "kms-keys.json");
                Dictionary<string, string> keys = File.Exists(file)
                    ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file))
                    : new Dictionary<string, string>();
                if (!keys.ContainsKey(keyId))
                {
                    using (Aes fresh = Aes.Create())
                    {
                        keys[keyId] = Convert.ToBase64String(fresh.Key);
                    }
                    Directory.CreateDirectory(StubStore.Root);
                    File.WriteAllText(file, JsonConvert.SerializeObject(keys));
                }
                Aes aes = Aes.Create();
                aes.Key = Convert.FromBase64String(keys[keyId]);
                return aes;
            }
        }

        public void Dispose()
        {
        }
    }
}

namespace Amazon.KeyManagementService.Model
{
    public class GenerateDataKeyRequest : AmazonWebServiceRequest
    {
        public string KeyId { get; set; }
        public DataKeySpec KeySpec { get; set; }
    }

    public class GenerateDataKeyResponse : AmazonWebServiceResponse
    {
        public string KeyId { get; set; }
        public MemoryStream Plaintext { get; set; }
        public MemoryStream CiphertextBlob { get; set; }
    }
}
