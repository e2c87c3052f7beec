/*
 * Turns an IAvailabilityDecider into a tracker by re-running its Check on a timer and passing each
 * result to Update, which raises StatusChanged only when the reason set changes. Start schedules
 * the timer and also performs one synchronous check, so the state is current when Start returns.
 */
using RenvaLia.FeatureManager;
using IxbeRex.Util;
using System;
using System.Threading;

namespace RenvaLia.Util.Net
{
    /// <summary>
    /// An {@link AvailabilityTracker} that periodically checks an 
    /// {@link AvailabilityDecider} to determine availability.
    /// </summary>
    public class PeriodicAvailabilityTracker : AbstractAvailabilityTracker
    {
        private readonly IAvailabilityDecider decider;

        private readonly Object lockObject = new object();

        protected readonly TimeSpan dueTime;

        protected readonly TimeSpan period;

        protected Timer timer;

        private IFeatureManager featureManager;
        public IFeatureManager FeatureManager
        {
            protected get { return this.featureManager; }
            set { this.featureManager = Objects.RequireNonNull(value); }
        }

        public PeriodicAvailabilityTracker(IAvailabilityDecider decider, TimeSpan dueTime, TimeSpan period)
        {
            this.decider = decider;
            this.dueTime = dueTime;
            this.period = period;
            // The default is a NullFeatureManager, and the setter rejects null, so the property is
            // never null.
            this.FeatureManager = new NullFeatureManager();
        }

        public override void Start()
        {
            base.Start();
            timer = new Timer(_ => Evaluate(), null, dueTime, period);
            Update(decider.Check());
        }

        public override void Dispose()
        {
            base.Dispose();
            // The null-conditional covers disposal before Start has created a timer.
            timer?.Dispose();
        }

        internal void Evaluate()
        {
            Functions.RunSafely(() =>
            {
                // Dedupe on lockObject keeps a slow Check from running on several threads at once
                // when timer ticks overlap.
                Functions.Dedupe(lockObject, () =>
                    {
                        Update(decider.Check());
                    });
            }, true);
        }
    }
}
