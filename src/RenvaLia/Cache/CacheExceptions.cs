using System;

namespace RenvaLia.Cache
{
    /// <summary>
    /// The cache's folder could not be cleaned at a clean start.
    /// </summary>
    public class UnableToCleanWorkingDirectoryException : Exception
    {
        public UnableToCleanWorkingDirectoryException(string message, Exception cause) : base(message, cause)
        {
        }
    }

    /// <summary>
    /// A transaction of the metadata manager could not be committed.
    /// </summary>
    public class MetadataManagerTransactionFailedException : Exception
    {
        public MetadataManagerTransactionFailedException(string message, Exception cause) : base(message, cause)
        {
        }
    }
}
