/*
 * Internal exception type, visible only within its assembly, forwarding its message to Exception.
 */
using System;

namespace RenvaLia.Cache.Exceptions
{
    internal class MaxRecoveredCopiesExceededException : Exception
    {
        public MaxRecoveredCopiesExceededException(string message) : base(message)
        {
        }
    }
}
