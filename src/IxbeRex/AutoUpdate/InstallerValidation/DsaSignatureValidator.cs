/*
 * Checks a downloaded installer by computing the Base64 SHA-256 hash of the file and comparing it
 * with the expected string given at construction. Both a hashing failure and a mismatch are
 * reported as InstallerValidationException, so callers only need to catch one type.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using log4net;

namespace IxbeRex.AutoUpdate.InstallerValidation
{
    public class DsaSignatureValidator : IInstallerValidator
    {
        private static readonly ILog LOG = log4net.LogManager.GetLogger(typeof(DsaSignatureValidator));

        private readonly string expectedDsaSignature;

        public DsaSignatureValidator(string expectedDsaSignature)
        {
            this.expectedDsaSignature = expectedDsaSignature;
        }

        /// <summary>
        /// Virtual, so a subclass can replace the check. Returns normally only when the hashes
        /// match.
        /// </summary>
        public virtual void Validate(string installerPath)
        {
            string dsaSignature = null;
            try
            {
                dsaSignature = CalculateSha256Hash(installerPath);
            }
            catch (Exception ex)
            {
                string message = "Failed to calculate SHA256 hash of file '" + installerPath + "'";
                LOG.Error(message, ex);
                // I/O errors such as a missing or locked file are wrapped, keeping the original as
                // the inner exception.
                throw new InstallerValidationException(message, ex);
            }
            LOG.Info("Base64 SHA256 checksum of file '" + installerPath + "' is '" + dsaSignature + "', expected hash='" + this.expectedDsaSignature + "'");

            // Ordinal, case-sensitive string comparison, so the expected value must be the exact
            // Base64 text, padding included; a null expected value never matches.
            if (this.expectedDsaSignature != dsaSignature)
            {
                throw new InstallerValidationException("The installer's hash ('" + dsaSignature + "') did not match the expected one '" + this.expectedDsaSignature + "'");
            }
        }

        public static string CalculateSha256Hash(string filePath)
        {
            using (var fileStream = File.OpenRead(filePath))
            {
                fileStream.Position = 0;
                using (var sha256 = SHA256.Create())
                {
                    // Hashes the whole stream; 32 hash bytes give a 44-character Base64 string.
                    return Convert.ToBase64String(sha256.ComputeHash(fileStream));
                }
            }
        }
    }
}
