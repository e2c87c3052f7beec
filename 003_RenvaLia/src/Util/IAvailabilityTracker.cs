using System.Collections.Immutable;
using System;

namespace RenvaLia.Util
{
    /// <summary>
    /// Raised with the current unavailable reasons. An empty set alone does not mean available; see
    /// StatusChanged.
    /// </summary>
    public delegate void OnStatusChange(IAvailabilityTracker sender, IImmutableSet<UnavailableReason> reasons);

    /// <summary>
    /// Reasons are independent and several can hold at once, which is why trackers report them as a
    /// set.
    /// </summary>
    public enum UnavailableReason
    {
        /// <summary>
        /// This instance does not have a network connection.
        /// </summary>
        NO_NETWORK_CONNECTION,

        /// <summary>
        /// This instance is not authenticated.
        /// </summary>
        UNAUTHENTICATED,

        /// <summary>
        /// The user has selected offline mode.
        /// </summary>
        USER_SELECTED_OFFLINE_MODE,

        /// <summary>
        /// The client has been disabled.
        /// </summary>
        KILLSWITCH
    }

    public interface IAvailabilityTracker : IDisposable
    {
        /// <summary>
        /// This event fires when the availability changes. The parameter is a set of unavailable reasons.
        /// If a client can offer limited functionality in offline mode, there 
        /// may still be a state where the set is empty and the client 
        /// is unavailable.
        /// </summary>
        event OnStatusChange StatusChanged;

        void Start();

        /// <summary>
        /// HttpFeatureFetcher rethrows download errors only while this returns true.
        /// </summary>
        bool IsAvailable();

        /// <summary>
        /// Algorithm: If there are any unavailable reasons, and they are all acceptable, we return true.
        /// </summary>
        /// <param name="acceptableReasons">The reasons we can accept.</param>
        /// <returns>True if the fileservice is available, as above.</returns>
        bool IsAvailableExcept(params UnavailableReason[] acceptableReasons);

        IImmutableSet<UnavailableReason> GetUnavailableReasons();
    }
}
