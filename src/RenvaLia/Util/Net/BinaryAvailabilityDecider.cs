using System.Collections.Immutable;

namespace RenvaLia.Util.Net
{
    /// <summary>
    /// A skeletal implementation of an <see cref="IAvailabilityDecider"/> that
    /// determines availability via a simple true/false check
    /// </summary>
    public abstract class BinaryAvailabilityDecider : IAvailabilityDecider
    {
        private static readonly IImmutableSet<UnavailableReason> AVAILABLE = ImmutableHashSet.Create<UnavailableReason>();


        protected abstract bool IsAvailable();

        public BinaryAvailabilityDecider(UnavailableReason unavailable)
        {
            // Both result sets are built once, so Check allocates nothing per call.
            this.unavailable = ImmutableHashSet.Create(unavailable);
        }

        private readonly IImmutableSet<UnavailableReason> unavailable;

        public IImmutableSet<UnavailableReason> Check()
        {
            // Returns either the empty set or exactly the one reason given at construction.
            return IsAvailable() ? AVAILABLE : unavailable;
        }
    }
}
