/*
 * Exception type with a single constructor that forwards its message to Exception.
 */
using System;

namespace RenvaLia.Cache.Exceptions
{
    public class CorruptDownloadException : Exception
    {
        public CorruptDownloadException(string message) : base(message)
        {
        }
    }
}
