using System;
using System.Collections.Immutable;
using IxbeRex.Util;
using log4net;

namespace RenvaLia.Util.Net
{
    /// <summary>
    /// Skeletal implementation of an availability tracker
    /// </summary>
    public abstract class AbstractAvailabilityTracker : IAvailabilityTracker
    {
        private readonly ILog LOG;

        /// <summary>
        /// An empty set means available, and it is shared by every tracker.
        /// </summary>
        public static readonly IImmutableSet<UnavailableReason> AVAILABLE =
            ImmutableHashSet.Create<UnavailableReason>();

        private readonly object lockObject = new object();

        /// <summary>
        /// Volatile so that a Dispose on one thread is seen by the next call on another. Disposing
        /// only sets this flag; subscribers stay attached.
        /// </summary>
        private volatile bool isDisposed = false;

        public AbstractAvailabilityTracker() : this(AVAILABLE)
        {
        }

        /// <summary>
        /// the constructor to hand a list of reasons on construction
        /// </summary>
        /// <param name="initialReasons">initial unavailable reasons</param>
        public AbstractAvailabilityTracker(IImmutableSet<UnavailableReason> initialReasons)
        {
            // The initial reasons are stored without logging or raising StatusChanged.
            reasons = initialReasons;
            LOG = LogManager.GetLogger(GetType());
        }

        public IImmutableSet<UnavailableReason> GetUnavailableReasons()
        {
            EnsureNotDisposed();
            return reasons;
        }

        public virtual void Start()
        {
            EnsureNotDisposed();
            //do nothing
        }

        public virtual void Dispose()
        {
            isDisposed = true;
        }

        public bool IsAvailable()
        {
            return GetUnavailableReasons().Count <= 0;
        }

        public bool IsAvailableExcept(params UnavailableReason[] acceptableReasons)
        {
            // True when every current reason is among the acceptable ones, and always true when
            // none are set.
            return GetUnavailableReasons().IsSubsetOf(acceptableReasons);
        }

        /// <summary>
        /// The sets are immutable, so swapping this volatile reference lets readers outside the
        /// lock see a complete set.
        /// </summary>
        private volatile IImmutableSet<UnavailableReason> reasons = AVAILABLE;

        /// <summary>
        /// the method to update status with notifying the status change.
        /// This class is designed on writing on sub-classes to call this method in time.
        /// </summary>
        /// <param name="newReasons">new set of reasons to go against</param>
        protected void Update(IImmutableSet<UnavailableReason> newReasons)
        {
            lock (lockObject)
            {
                // A set with equal contents is ignored, so listeners fire only on a real change.
                if (!reasons.SetEquals(newReasons))
                {
                    LOG.Info("Updating availability reasons to: " + IxbeRex.Util.Collections.ToString(newReasons));
                    this.reasons = newReasons;
                    if (StatusChanged != null)
                    {
                        // Handlers run while the lock is held, so a slow handler delays every
                        // other Update.
                        StatusChanged(this, reasons);
                    }
                }
            }
        }

        protected void EnsureNotDisposed()
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException("Unable to call method because object has already been disposed");
            }
        }

        public event OnStatusChange StatusChanged;
    }
}
