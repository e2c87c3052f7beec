using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using RenvaLia.Util.Net;
using IxbeRex.Settings;
using log4net;

namespace RenvaLia.Util
{
    /// <summary>
    /// This <see cref="AvailabilityTracker"/> allows for setting the availability
    /// of a <see cref="TrackableServer"/> manually via <see cref="SetAvailability"/>.
    /// </summary>
    public class ManualSwitchAvailabilityTracker : AbstractAvailabilityTracker
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ManualSwitchAvailabilityTracker));

        public const UnavailableReason REASON = UnavailableReason.USER_SELECTED_OFFLINE_MODE;

        private static readonly IImmutableSet<UnavailableReason> UNAVAILABLE =
            ImmutableHashSet.Create(REASON);

        private readonly object lockObject = new object();

        public ManualSwitchAvailabilityTracker(bool isCleanStart, bool? isAvailable)
        {
            if (isCleanStart)
            {
                try
                {
                    // in a clean start status should be reset to default (online)
                    isAvailable = true;
                    AppSettings.OnlineStatus = true;
                }
                catch (Exception)
                {
                    LOG.Error("Failure while resetting OnlineStatus to default");
                    throw;
                }
            }

            var status = AppSettings.OnlineStatus;
            Update(ToReason(isAvailable.GetValueOrDefault(status)));
        }

        public bool ToggleAvailabilityStatus()
        {
            return SetAvailabilityInternal(() => ToReason(!IsAvailable()));
        }

        public void SetAvailability(IEnumerable<UnavailableReason> reasons)
        {
            SetAvailabilityInternal(() => reasons.ToImmutableHashSet());
        }

        private bool SetAvailabilityInternal(Func<IImmutableSet<UnavailableReason>> decider)
        {
            EnsureNotDisposed();

            lock (lockObject)
            {
                Update(decider());
                return storeAvailablilityStatus(IsAvailable());
            }
        }

        internal bool storeAvailablilityStatus(bool value)
        {
            try
            {
                AppSettings.OnlineStatus = value;
            }
            catch (Exception e)
            {
                LOG.Error($"Failure while saving OnlineStatus to: '{value.ToString()}'", e);
            }
            return value;
        }

        private static IImmutableSet<UnavailableReason> ToReason(bool isAvailable)
        {
            return isAvailable ? AVAILABLE : UNAVAILABLE;
        }
    }
}
