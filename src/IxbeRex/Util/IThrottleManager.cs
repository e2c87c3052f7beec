using System;

namespace IxbeRex.Util
{
    /// <summary>
    /// Manager for handling throttling. Implementations need to be thread safe.
    /// </summary>
    public interface IThrottleManager
    {
        /// <summary>
        /// This returns nothing, so waiting past the timeout cannot be reported through a result.
        /// </summary>
        void Take(TimeSpan timeout);
    }
}
