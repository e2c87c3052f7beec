using System;

namespace IxbeRex.Exceptions
{
    /// <summary>
    /// The user closed the sign-in window.
    /// </summary>
    public class LoginCanceledException : Exception
    {
        public LoginCanceledException(string message, Exception cause) : base(message, cause)
        {
        }
    }
}
