/*
 * Supplies the local and UTC current time through an interface, so callers can use a substitute
 * clock.
 */
using System;

namespace IxbeRex.Util
{
    public interface ITimeProvider
    {
        DateTime Now { get; }
        DateTime UtcNow { get; }
    }
}
