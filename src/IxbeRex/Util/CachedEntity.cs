using System;

namespace IxbeRex.Util
{
    /// <summary>
    /// A value that is fetched again by its getter once it is older than the caching duration.
    /// The getter receives the current value (default before the first fetch).
    /// A negative or maximal duration caches the value for ever.
    /// </summary>
    public class CachedEntity<T>
    {
        private readonly TimeSpan cachingDuration;
        private readonly Func<T, T> getter;
        private readonly ITimeProvider timeProvider;
        private readonly object valueLock = new object();
        private T value;
        private DateTime? fetchedAt;

        public CachedEntity(TimeSpan cachingDuration, Func<T, T> getter, ITimeProvider timeProvider = null)
        {
            this.cachingDuration = cachingDuration;
            this.getter = getter;
            this.timeProvider = timeProvider ?? DefaultTimeProvider.INSTANCE;
        }

        public T Value
        {
            get
            {
                lock (valueLock)
                {
                    if (IsInvalid())
                    {
                        value = getter(value);
                        fetchedAt = timeProvider.UtcNow;
                    }
                    return value;
                }
            }
        }

        /// <summary>
        /// The next read fetches the value again.
        /// </summary>
        public void Invalidate()
        {
            lock (valueLock)
            {
                fetchedAt = null;
            }
        }

        public bool IsInvalid()
        {
            lock (valueLock)
            {
                return !fetchedAt.HasValue
                       || cachingDuration >= TimeSpan.Zero && cachingDuration != TimeSpan.MaxValue
                       && timeProvider.UtcNow - fetchedAt.Value >= cachingDuration;
            }
        }
    }
}
