/*
 * Holds state shared by the UI login providers: one lock so only one prompt runs at a time,
 * another that guards window creation against dismissal, plus the site-change predicate, the UI
 * stopwatch and the availability tracker.
 */
using RenvaLia.Util;
using System;
using System.Diagnostics;

namespace AlbeRix.WorkDocs.Auth
{
    public class UISecretsProvider
    {
        protected readonly object acquireAuthTokenExclusiveLock = new object();
        protected readonly object authWindowSemaphore = new object();
        protected readonly Func<bool> canChangeSiteId;
        protected readonly Stopwatch timeSpentOnUI;
        protected IAvailabilityTracker availabilityTracker;

        protected UISecretsProvider(Func<bool> canChangeSiteId, Stopwatch timeSpentOnUI, IAvailabilityTracker availabilityTracker)
        {
            this.canChangeSiteId = canChangeSiteId;
            this.timeSpentOnUI = timeSpentOnUI;
            this.availabilityTracker = availabilityTracker;
        }
    }
}
