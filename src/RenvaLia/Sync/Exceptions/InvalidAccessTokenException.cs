using System;

namespace RenvaLia.Sync.Exceptions
{
    /// <summary>
    /// The service refused the access token; the operation waits until the user is authenticated again.
    /// </summary>
    public class InvalidAccessTokenException : Exception
    {
        public InvalidAccessTokenException() : base() { }

        public InvalidAccessTokenException(string message, Exception cause) : base(message, cause) { }
    }
}
