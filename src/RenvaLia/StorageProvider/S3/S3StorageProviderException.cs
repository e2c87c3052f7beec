/*
 * Internal exception for S3 storage provider errors, with an optional message.
 */
using System;

namespace RenvaLia.StorageProvider.S3
{
    class S3StorageProviderException : Exception
    {
        public S3StorageProviderException() : base() { }
        public S3StorageProviderException(string message) : base(message) { }
    }
}
