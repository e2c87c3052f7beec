using System;
using IxbeRex.Exceptions;

namespace RenvaLia.StorageProvider.WorkDocs.Exceptions
{
    /// <summary>
    /// The resource is in the recycle bin.
    /// </summary>
    public class ResourceRecycledException : Exception
    {
        public readonly string ResourceId;
        public readonly Cache.Model.ResourceType ResourceType;

        public ResourceRecycledException(string resourceId, Cache.Model.ResourceType resourceType)
            : base(resourceType + " " + resourceId + " is recycled")
        {
            ResourceId = resourceId;
            ResourceType = resourceType;
        }
    }

    /// <summary>
    /// The sign-in was refused.
    /// </summary>
    public class InvalidCredentialsException : Exception
    {
        public InvalidCredentialsException(string message) : base(message)
        {
        }
    }
}
