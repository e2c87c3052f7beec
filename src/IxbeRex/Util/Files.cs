/*
 * Hashing helpers and best-effort file operations. Most operations catch every exception, log it
 * at debug level and carry on, so callers get no error signal. The batch methods hand each path to
 * their single-file version, and TryMoveFile calls GetNextAvailableFilePath to pick a free name
 * for the backup when it replaces a file. The attribute checks feed IsHiddenOrTemporaryFile, which
 * never counts a directory as hidden or temporary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using IxbeRex;
using log4net;
using static IxbeRex.Util.Optional;

namespace IxbeRex.Util
{
    public static class Files
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(Files));

        public const string TEMPORARY_FILE_EXTENSION = ".tmp";

        /// <summary>
        /// Opens the file for reading and disposes it once the stream overload has hashed it; a
        /// missing file throws.
        /// </summary>
        public static string GetMd5(string fullFilePath)
        {
            using (var file = File.OpenRead(fullFilePath))
            {
                return GetMd5(file);
            }
        }

        /// <summary>
        /// Hashes from the stream's current position to its end and leaves the stream open. The
        /// 16-byte digest becomes 32 lowercase hex characters with the dashes from BitConverter
        /// removed.
        /// </summary>
        public static string GetMd5(Stream inputStream)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                string bytes = BitConverter.ToString(md5.ComputeHash(inputStream)).Replace("-", string.Empty).ToLower();
                return bytes;
            }
        }
        

        /// <summary>
        /// Returns 64 lowercase hex characters, two per digest byte. On any failure it logs and
        /// returns what was built so far, usually the empty string; null text fails in GetBytes
        /// this way.
        /// </summary>
        public static string getHashSha256(string text)
        {
            string hash = string.Empty;

            try
            {
                using (System.Security.Cryptography.SHA256Managed sha256 = new System.Security.Cryptography.SHA256Managed())
                {
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
                    byte[] hashValue = sha256.ComputeHash(bytes);
                    foreach (byte x in hashValue)
                    {
                        hash += String.Format("{0:x2}", x);
                    }
                }
            }
            catch (Exception e)
            {
                LOG.Error("Exception while creating SHA-256 hash.", e);
            }

            return hash;
        }

        /// <summary>
        /// The text itself goes into the debug log on failure, so large or private text ends up in
        /// logs.
        /// </summary>
        public static void SafeWriteTextToFile(string path, string text)
        {
            try
            {
                File.WriteAllText(path, text);
            }
            catch (Exception e)
            {
                LOG.Debug("Failure while storing text='" + text + "' to file at path='" + path + "'", e);
            }
        }

        /// <summary>
        /// Gives an empty Optional both when the file does not exist and when reading throws, so
        /// the two cases can't be told apart.
        /// </summary>
        public static Optional<string> ReadFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    return Of(File.ReadAllText(path));
                }
            }
            catch (Exception e)
            {
                LOG.Debug("Failure while read file at path=" + path, e);
            }

            return Empty<string>();
        }

        public static void TryDeleteFile(string filePath)
        {
            try
            {
                File.Delete(filePath);
            }
            catch (Exception e)
            {
                LOG.Debug(string.Format("Failure while deleting file at path='{0}'", filePath), e);
            }
        }

        /// <summary>
        /// A null or empty set is logged at info level and is not an error. Each path is deleted on
        /// its own, so one failure does not stop the rest.
        /// </summary>
        public static void TryDeleteFiles(ISet<string> filePaths)
        {
            if (Collections.IsNullOrEmpty(filePaths))
            {
                LOG.Info("No file paths passed to be deleted");
                return;
            }

            foreach (string filePath in filePaths)
            {
                TryDeleteFile(filePath);
            }
        }

        /// <summary>
        /// Splits a path like "C:\logs\*.log" into folder "C:\logs" and pattern "*.log" and returns
        /// full paths of matches. Exceptions, such as a missing folder, are not caught here.
        /// </summary>
        public static string[] GetFileNamesFromPathPattern(string filePathPattern)
        {
            var sourceFileFolder = Path.GetDirectoryName(filePathPattern);
            var sourceFilePattern = Path.GetFileName(filePathPattern);
            return Directory.GetFiles(sourceFileFolder, sourceFilePattern);
        }

        public static void TryMoveFiles(ICollection<string> filePaths, string destinationFolder, bool replaceIfDestinationExists)
        {
            if (Collections.IsNullOrEmpty(filePaths))
            {
                LOG.Info("No file paths passed to be moved");
                return;
            }

            foreach (string filePath in filePaths)
            {
                TryMoveFile(filePath, destinationFolder, replaceIfDestinationExists);
            }
        }

        /// <summary>
        /// The destination keeps the source's file name.
        /// </summary>
        public static void TryMoveFile(string filePath, string destinationFolder, bool replaceIfDestinationExists)
        {
            try
            {
                string destinationPath = Path.Combine(destinationFolder, Path.GetFileName(filePath));

                // With replacement on, File.Replace swaps in the source and keeps the old
                // destination as a backup under the next free versioned name. Otherwise File.Move
                // throws if the destination exists, and that exception is only logged.
                if (File.Exists(destinationPath) && replaceIfDestinationExists)
                {
                    File.Replace(filePath, destinationPath, GetNextAvailableFilePath(destinationPath));
                }
                else
                {
                    File.Move(filePath, destinationPath);
                }
            }
            catch (Exception e)
            {
                LOG.Debug("Failure while moving file: filePath='" + filePath + "', destinationFolder='" + destinationFolder + "'", e);
            }
        }

        /// <summary>
        /// Given a filePath with an existing file, copy, and a "version number" to the end
        /// of the file name and return such a path.
        /// This is not thread safe - another thread/process may write to the returned path by the time
        /// the caller attempts to use it.
        /// </summary>
        public static string GetNextAvailableFilePath(string filePath)
        {
            // A path with no file is returned unchanged. For an existing "a\report.txt" the loop
            // tries "a\report.1.txt", then "a\report.2.txt" and so on, and returns the first one
            // that does not exist.
            if (!File.Exists(filePath))
            {
                return filePath;
            }

            string folder = Path.GetDirectoryName(filePath);
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string fileExtension = Path.GetExtension(filePath);

            // Starts at the original path, which exists, so the loop runs at least once before
            // returning a versioned name.
            string result = Path.Combine(folder, fileName + fileExtension);
            int versionNum = 1;
            while (File.Exists(result))
            {
                result = Path.Combine(folder, $"{fileName}.{versionNum++}{fileExtension}");
            }

            return result;
        }

        public static bool IsHidden(FileAttributes attributes)
        {
            return (attributes).HasFlag(FileAttributes.Hidden);
        }

        public static bool IsTemporaryFile(string filename)
        {
            // Compares case-insensitively, so "DATA.TMP" counts, and null is never temporary.
            return filename != null && filename.EndsWith(TEMPORARY_FILE_EXTENSION, StringComparison.InvariantCultureIgnoreCase);
        }

        public static bool IsDirectory(FileAttributes attributes)
        {
            return IsDirectory((uint) attributes );
        }
        
        public static bool IsDirectory(uint attributes)
        {
            // Tests only the Directory bit of the raw attribute mask, so other flags set alongside
            // it don't matter.
            return (attributes & (uint)FileAttributes.Directory) != 0;
        }

        public static bool IsHiddenOrTemporaryFile(FileAttributes attributes, string fileName)
        {
            return !IsDirectory(attributes) && (IsHidden(attributes) || IsTemporaryFile(fileName));
        }
        
        /// <summary>
        /// Maps a path to its parent folder. It is empty when GetDirectoryName returns null, as it
        /// does for a root like "C:\", so repeated calls walk up until they stop there.
        /// </summary>
        public static Func<string, Optional<string>> ANCESTOR_SUPPLIER =
            path => OfNullable(System.IO.Path.GetDirectoryName(path));

        public static Optional<FileAttributes> GetAttributes(string fullPath, bool printError = true)
        {
            // Any exception, such as a missing file, becomes an empty Optional. The warning naming
            // "Files.GetAttributes" is logged only when printError is true.
            return Functions.RunSafely(() => File.GetAttributes(fullPath), Of("Files.GetAttributes"), printError);
        }

        public static void Truncate(string path, long newLength)
        {
            Truncate(new FileInfo(path), newLength);
        }

        /// <summary>
        /// SetLength cuts the file to newLength; a larger value makes the file longer.
        /// </summary>
        public static void Truncate(FileInfo info, long newLength)
        {
            using (var writeStream = info.OpenWrite())
            {
                writeStream.SetLength(newLength);
            }
        }

        /// <param name="path">A file path</param>
        /// <param name="defaultValue">The desired default value in case a normal file extension can not
        /// be computed. Note that that file extension could still be an empty string.</param>
        /// <returns>A String representing the extension of the file path or default value.</returns>
        public static string GetExtension(string path, Optional<string> defaultValue)
        {
            // An empty or whitespace-only extension, such as the "" returned for "archive", falls
            // through to the default. When no default is given, that empty value is what is
            // returned.
            string extension = System.IO.Path.GetExtension(path);
            if (!string.IsNullOrWhiteSpace(extension))
            {
                return extension;
            }

            if (defaultValue.HasValue)
            {
                return defaultValue.Value;
            }

            return extension;
        }
    }
}
