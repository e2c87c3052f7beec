/*
 * Gives every event a new random Guid and a UTC creation time, both fixed at construction.
 */
using IxbeRex.Exceptions;
using System;

namespace RenvaLia.StatusMonitor
{
    public abstract class EventBase
    {
        public readonly Guid Id;
        public readonly DateTime Timestamp;

        public EventBase()
        {
            this.Id = Guid.NewGuid();
            this.Timestamp = DateTime.UtcNow;
        }
    }
}
