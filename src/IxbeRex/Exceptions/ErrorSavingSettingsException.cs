using System;

namespace IxbeRex.Exceptions
{
    /// <summary>
    /// The settings could not be written; the cause tells why.
    /// </summary>
    public class ErrorSavingSettingsException : Exception
    {
        public ErrorSavingSettingsException(string message, Exception cause) : base(message, cause)
        {
        }
    }
}
