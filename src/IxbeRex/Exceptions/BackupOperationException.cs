using System;

namespace IxbeRex.Exceptions
{
    /// <summary>
    /// A backup queue could not be processed; the message holds the queue record that was being processed.
    /// </summary>
    public class BackupOperationException : Exception
    {
        public BackupOperationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
