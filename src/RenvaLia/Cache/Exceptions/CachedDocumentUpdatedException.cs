/*
 * Exception type whose only constructor passes its message to Exception.
 */
using System;

namespace RenvaLia.Cache.Exceptions
{
    public class CachedDocumentUpdatedException : Exception
    {
        public CachedDocumentUpdatedException(string message) : base(message)
        {
        }
    }
}
