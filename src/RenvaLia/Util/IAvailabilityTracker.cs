using System.Collections.Immutable;

namespace RenvaLia.Util
{
    /// <summary>
    /// Handlers get the reasons as an immutable set, so one subscriber cannot change what the next
    /// one sees.
    /// </summary>
    public delegate void OnStatusChange(IAvailabilityTracker sender, IImmutableSet<UnavailableReason> reasons);

    /// <summary>
    /// Object that maintains the WorkDocs Drive operational status.
    /// </summary>
    public interface IAvailabilityTracker : System.IDisposable
    {
       event OnStatusChange StatusChanged;

        /// <summary>
        /// Initializes the object and  starts listening to state events.
        /// </summary>
        void Start();

        /// <summary>
        /// Returns true if the drive is able to function correctly.
        /// </summary>
        bool IsAvailable();

        /// <summary>
        /// Returns true if the drive is able to function correctly or the only
        /// reason the drive cannot function correctly is on the set of given reasons.
        /// </summary>
        /// <param name="acceptableReasons">possible reasons the availability tracker returns false.</param>
        bool IsAvailableExcept(params UnavailableReason[] acceptableReasons);

        /// <summary>
        /// Get a set of all the current reasons WorkDocsShell might be unavailable.
        /// If none, return the empty set.
        /// </summary>
        /// <returns>an immutable set of UnavailableReasons; or empty set if the shell is available</returns>
        IImmutableSet<UnavailableReason> GetUnavailableReasons();
    }

    /// <summary>
    /// Reasons that the drive is unavailable.
    /// </summary>
    public enum UnavailableReason
    {
        /// <summary>
        /// Following IsAvailableExcept's documented rule, current reasons {UNAUTHENTICATED} with
        /// acceptable {UNAUTHENTICATED, KILLSWITCH} count as available. Called with no arguments,
        /// it gives the same answer as IsAvailable.
        /// </summary>
        NO_NETWORK_CONNECTION,
        UNAUTHENTICATED,
        USER_SELECTED_OFFLINE_MODE,
        KILLSWITCH
    }
}
