/*
 * Random strings, encryption of SecureString data to a string and back with an entropy array, and
 * plain/secure string conversions.
 */
using System.Security;

namespace RenvaLia.StorageProvider.WorkDocs.Auth
{
    public interface ICrypto
    {
        string GetRandomString();

        string EncryptString(SecureString data, byte[] entropy);

        SecureString DecryptString(string encryptedData, byte[] entropy);

        SecureString ToSecureString(string data);

        string ToInsecureString(SecureString data);
    }
}
