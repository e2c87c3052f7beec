using System;

namespace IxbeRex.AutoUpdate.InstallerValidation
{
    /// <summary>
    /// The downloaded installer did not pass validation.
    /// </summary>
    public class InstallerValidationException : Exception
    {
        public InstallerValidationException(string message) : base(message)
        {
        }

        public InstallerValidationException(string message, Exception cause) : base(message, cause)
        {
        }
    }
}
