using System;

namespace RenvaLia.Util.Net
{
    /// <summary>
    /// The service could not be reached.
    /// </summary>
    public class NoServerConnectionException : Exception
    {
        public NoServerConnectionException() : base() { }

        public NoServerConnectionException(string message) : base(message) { }
    }
}
