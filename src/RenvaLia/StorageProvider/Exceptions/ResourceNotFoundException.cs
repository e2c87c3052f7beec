using System;

namespace RenvaLia.StorageProvider.Exceptions
{
    /// <summary>
    /// The resource does not exist on the service.
    /// </summary>
    public class ResourceNotFoundException : Exception
    {
    }
}
