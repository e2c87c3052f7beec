/*
 * Carries a FileSystemErrorCode along with the usual exception message and cause. It overrides
 * Message so the code appears in front of the text.
 */
using System;

namespace RenvaLia.FileSystem
{
    ///
    /// A wrapper around the various HTTP status codes which represent
    /// WorkDocs FileSystem errors.
    ///
    public class WDFileSystemException : Exception
    {
        /// <summary>
        /// Set only in the constructors, so it cannot change after the exception is thrown.
        /// </summary>
        public FileSystemErrorCode ErrorCode { get; private set; }

        public WDFileSystemException(FileSystemErrorCode errorCode, String msg) : base(msg)
        {
            ErrorCode = errorCode;
        }

        public WDFileSystemException(FileSystemErrorCode errorCode, String msg, Exception cause) : base(msg, cause)
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Wraps the constructor message, so a message of "not found" is read back as
        /// ErrorCode='&lt;code name&gt;' : Message='not found'.
        /// </summary>
        public override string Message
        {
            get
            {
                return string.Format("ErrorCode='{0}' : Message='{1}'", ErrorCode, base.Message);
            }
        }
    }
}
