/*
 * Exception that carries a FileSystemErrorCode, set once at construction, alongside its message.
 */
using System;

namespace RenvaLia.FileSystem
{
    public class WDFileSystemException : Exception
    {
        public FileSystemErrorCode ErrorCode { get; private set; }

        public WDFileSystemException(FileSystemErrorCode errorCode, string msg) : base(msg)
        {
            ErrorCode = errorCode;
        }
    }
}
