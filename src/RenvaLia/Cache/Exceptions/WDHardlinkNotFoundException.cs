/*
 * Sealed exception type, so it cannot be subclassed, forwarding its message to Exception.
 */
using System;

namespace RenvaLia.Cache.Exceptions
{
    public sealed class WDHardlinkNotFoundException : Exception
    {
        public WDHardlinkNotFoundException(string message)
            : base(message)
        {
        }
    }
}
