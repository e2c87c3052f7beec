/*
 * Exception for a failed folder creation, with an optional message and no inner exception.
 */
using System;

namespace RenvaLia.StorageProvider.Exceptions
{
    public class CreateFolderFailedException : Exception
    {
        public CreateFolderFailedException()
                : base()
        {
        }

        public CreateFolderFailedException(String message)
                : base(message)
        {
        }
    }
}
