using System;

namespace IxbeRex.Exceptions
{
    /// <summary>
    /// A directory could not be deleted.
    /// </summary>
    public class WDDirectoryNotDeletedException : Exception
    {
        public WDDirectoryNotDeletedException(string message) : base(message)
        {
        }
    }
}
