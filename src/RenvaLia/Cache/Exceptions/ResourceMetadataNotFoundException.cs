/*
 * Exception type whose only constructor passes its message to the base Exception.
 */
using System;

namespace RenvaLia.Cache.Exceptions
{
    public class ResourceMetadataNotFoundException : Exception
    {
        public ResourceMetadataNotFoundException(string message) : base(message)
        {
        }
    }
}
