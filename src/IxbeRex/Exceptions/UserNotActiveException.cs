using System;

namespace IxbeRex.Exceptions
{
    /// <summary>
    /// The signed-in user is not an active user of the site.
    /// </summary>
    public class UserNotActiveException : Exception
    {
        public UserNotActiveException(string message) : base(message)
        {
        }
    }
}
