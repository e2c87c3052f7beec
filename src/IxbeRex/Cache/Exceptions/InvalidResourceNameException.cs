using System;

namespace IxbeRex.Cache.Exceptions
{
    /// <summary>
    /// The name of a file or folder is one that the service does not take.
    /// </summary>
    public class InvalidResourceNameException : Exception
    {
        public InvalidResourceNameException(string message) : base(message)
        {
        }

        public InvalidResourceNameException(string message, Exception cause) : base(message, cause)
        {
        }
    }
}
