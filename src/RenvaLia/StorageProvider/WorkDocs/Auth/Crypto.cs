using log4net;
using System;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;

namespace RenvaLia.StorageProvider.WorkDocs.Auth
{
    public class Crypto : ICrypto
    {
        private const int RANDOM_STRING_SIZE = 128;
        private readonly static ILog log = LogManager.GetLogger(typeof(Crypto));
        RNGCryptoServiceProvider rngCrypto = new RNGCryptoServiceProvider();

        /// <summary>
        /// Generates a random string using the Random Number Generator Crypto Service.
        /// </summary>
        public virtual string GetRandomString()
        {
            byte[] bytes = new byte[RANDOM_STRING_SIZE];
            // 128 bytes, each in 1..255, encode to 172 Base64 characters (43 groups of 4).
            rngCrypto.GetNonZeroBytes(bytes);
            string randomString = Convert.ToBase64String(bytes);
            return randomString;
        }

        /// <summary>
        /// Encrypt a SecureString using the ProtectedData service. See ProtectedData for
        /// more details. Entropy is used to perform the encryption.
        /// </summary>
        public virtual string EncryptString(SecureString data, byte[] entropy)
        {
            string strData = ToInsecureString(data);
            // UTF-16 here must match Encoding.Unicode in DecryptString, or decrypted text comes
            // back garbled.
            byte[] rawEncodedData = Encoding.Unicode.GetBytes(strData);
            // CurrentUser scope means only the same Windows user can decrypt, and only with the
            // same entropy bytes.
            byte[] encryptedRawData = ProtectedData.Protect(rawEncodedData, entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encryptedRawData);
        }

        /// <summary>
        /// Decrypt an encrypted string using the ProtectedData service. See ProtectedData for
        /// more details. Entropy is used to perform the decryption. If the method fails to decrypt
        /// an empty SecureString is returned.
        /// </summary>
        public virtual SecureString DecryptString(string encryptedData, byte[] entropy)
        {
            try
            {
                // Null or empty input gives an empty SecureString rather than an exception.
                if (string.IsNullOrEmpty(encryptedData))
                {
                    return new SecureString();
                }
                byte[] encryptedRawData = Convert.FromBase64String(encryptedData);
                byte[] rawEncodedData = ProtectedData.Unprotect(encryptedRawData, entropy, DataProtectionScope.CurrentUser);
                string strData = Encoding.Unicode.GetString(rawEncodedData);
                return ToSecureString(strData);
            }
            catch(Exception ex)
            {
                // Any failure, including bad Base64 or the wrong user or entropy, also yields an
                // empty SecureString, so callers cannot tell failure from empty data.
                log.Error(ex);
                return new SecureString();
            }
        }

        /// <summary>
        /// Converts a standard string to a SecureString. Adds every character of the string
        /// to a SecureString and returns the final readonly value.
        /// </summary>
        public virtual SecureString ToSecureString(string data)
        {
            SecureString secureString = new SecureString();
            foreach (char chr in data)
            {
                secureString.AppendChar(chr);
            }
            // Made read-only so callers cannot append to or change the result.
            secureString.MakeReadOnly();
            return secureString;
        }

        /// <summary>
        /// Converts a SecureString to a standard from unmanaged memory BSTR 
        /// string then frees the BSTR from memory.
        /// </summary>
        public virtual string ToInsecureString(SecureString data)
        {
            string secureString = string.Empty;
            IntPtr bSTR = Marshal.SecureStringToBSTR(data);

            try
            {
                secureString = Marshal.PtrToStringBSTR(bSTR);
            }
            finally
            {
                // Zeroes and frees the unmanaged BSTR even if the conversion throws; the returned
                // managed string is not cleared.
                Marshal.ZeroFreeBSTR(bSTR);
            }
            return secureString;
        }
    }
}
