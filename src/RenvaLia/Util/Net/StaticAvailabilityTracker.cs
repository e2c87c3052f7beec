using System.Collections.Immutable;

namespace RenvaLia.Util.Net
{
    /// <summary>
    /// An {@link AvailabilityTracker} with immutable availability state, required to avoid
    /// non-useful periodic evaluations
    /// </summary>
    internal class StaticAvailabilityTracker : AbstractAvailabilityTracker
    {
        /// <summary>
        /// The reasons are fixed here and Update is never called, so StatusChanged never fires.
        /// Duplicate reasons collapse into one.
        /// </summary>
        public StaticAvailabilityTracker(params UnavailableReason[] reasons) : base(ImmutableHashSet.Create<UnavailableReason>(reasons))
        {
        }
    }
}
