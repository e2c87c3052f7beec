/*
 * Static helpers that hash files, streams and strings, read, write, delete and truncate files, and
 * classify entries by attributes and name. The write, read and delete helpers catch every
 * exception and log it at debug level instead of throwing. Directories are excluded before the
 * hidden and temporary checks are combined.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using log4net;
using IxbeRex.Util;

namespace RenvaLia.Util
{
    public static class Files
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof (Files));

        public const string TEMPORARY_FILE_EXTENSION = ".tmp";

        public static string GetMd5(string fullFilePath)
        {
            // The stream is disposed once hashing finishes, and open failures such as a missing
            // file propagate to the caller.
            using (Stream inputStream = File.OpenRead(fullFilePath))
            {
                return GetMd5(inputStream);
            }
        }

        public static string GetMd5(Stream inputStream)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] fileMD5 = md5.ComputeHash(inputStream);
                // Produces 32 lowercase hex characters, so bytes 0xAB 0x01 become "ab01" once
                // BitConverter's dashes are removed.
                return BitConverter.ToString(fileMD5).Replace("-", string.Empty).ToLower();
            }
        }

        public static string getHashSha256(string text)
        {
            // Stays empty if hashing throws, so callers get an empty string rather than an
            // exception.
            string hash = string.Empty;
            try
            {
                using (SHA256Managed crypt = new SHA256Managed())
                {
                    byte[] crypto = crypt.ComputeHash(Encoding.UTF8.GetBytes(text));
                    foreach (byte theByte in crypto) {
                        // Each byte adds two lowercase hex digits, giving 64 characters for the
                        // 32-byte digest.
                        hash += string.Format("{0:x2}", theByte);
                    }
                }
            }
            catch (Exception e) {
                LOG.Error("Exception while creating SHA-256 hash.", e);
            }
            return hash;
        }
        
        public static void SafeWriteTextToFile(string path, string text)
        {
            try
            {
                File.WriteAllText(path, text);
            }
            catch (Exception t)
            {
                LOG.Debug("Failure while storing text=\"" + text + "\" to file at path=" + path, t);
            }
        }

        /// <summary>
        /// Maps a path to its parent directory; Path.GetDirectoryName returns null for a root such
        /// as "C:\", which becomes an empty Optional.
        /// </summary>
        public static Func<string, Optional<string>> ANCESTOR_SUPPLIER = path => Optional.ofNullable(Path.GetDirectoryName(path));

        public static Optional<string> ReadFile(string path)
        {
            try
            {
                // A missing file and a read failure both yield an empty Optional.
                if (File.Exists(path))
                {
                    return Optional.of(File.ReadAllText(path));
                }
            }
            catch (Exception t)
            {
                LOG.Debug("Failure while read file at path=" + path, t);
            }
            return Optional.empty<string>();
        }

        public static void TryDeleteFile(string filePath)
        {
            try
            {
                File.Delete(filePath);
            }
            catch (Exception t)
            {
                LOG.Debug($"Failure while deleting file at path='{filePath}'", t);
            }
        }

        public static bool IsHidden(FileAttributes attributes)
        {
            return attributes.HasFlag(FileAttributes.Hidden);
        }

        public static bool IsTemporaryFile(string filename)
        {
            // Null gives false, and the match ignores case, so "draft.TMP" counts as temporary.
            return filename != null && filename.EndsWith(TEMPORARY_FILE_EXTENSION, StringComparison.InvariantCultureIgnoreCase);
        }

        public static bool IsDirectory(FileAttributes attributes)
        {
            return IsDirectory((uint)attributes);
        }

        public static bool IsDirectory(uint attributes)
        {
            // 16 is the value of FileAttributes.Directory, letting raw uint attribute values be
            // tested without casting.
            return ((attributes & 16) != 0);
        }

        public static bool IsHiddenOrTemporaryFile(FileAttributes attributes, string fileName)
        {
            return (!IsDirectory(attributes) && (IsHidden(attributes) || IsTemporaryFile(fileName)));
        }

        public static void Truncate(string path, long newLength)
        {
            var file = new FileInfo(path);
            
            Truncate(file, newLength);
        }

        public static void Truncate(FileInfo info, long newLength)
        {
            using (var stream = info.OpenWrite())
            {
                // OpenWrite opens or creates the file, and SetLength cuts it to newLength or
                // extends it when newLength is larger.
                stream.SetLength(newLength);
            }
        }
    }
}
