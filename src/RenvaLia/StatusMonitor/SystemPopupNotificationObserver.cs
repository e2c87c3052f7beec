/*
 * Shows popup notifications when the journal handler data in a DriveStatus reports an error or a
 * recovery, and counts each popup shown under its failure category. Raise and resolve popups each
 * keep their own last-shown time. Within MaxNotificationDedupeInterval, at most one error popup
 * and one recovery popup appear. Statuses without journal data are only logged.
 */
using System;
using Newtonsoft.Json;
using log4net;
using RenvaLia.Util;
using RenvaLia.Native;
using IxbeRex.Assets;
using IxbeRex.Exceptions;
using IxbeRex.Metrics;
using System.Collections.Immutable;

namespace RenvaLia.StatusMonitor
{
    /**
    *  Observer that notifies users of synchronization status via system popups notification.
    *  This observer displays a distinct message for each distinct error state.
    */
    public class SystemPopupNotificationObserver : IWDObserver<DriveStatus>, IDisposable
    {
        private readonly ILog LOG = LogManager.GetLogger(typeof(SystemPopupNotificationObserver));
        private IDisposable unsubscriber;
        /// <summary>
        /// A popup is suppressed when less than this interval has passed since the last popup of
        /// the same kind. For example, with 5 minutes, an error at 10:00 shows a popup, one at
        /// 10:03 does not, and one at 10:06 does.
        /// </summary>
        private readonly TimeSpan MaxNotificationDedupeInterval;
        /// <summary>
        /// MinValue lets the first popup of each kind through unless the interval is close to
        /// TimeSpan.MaxValue.
        /// </summary>
        private DateTime lastOnRaiseToastDedupeTime = DateTime.MinValue;
        private DateTime lastOnResolveToastDedupeTime = DateTime.MinValue;

        private IPopupSystemNotification systemNotification;
        private IMetricsReporter metricsReporter;

        public SystemPopupNotificationObserver(IMetricsReporter metricsReporter,
                                        IPopupSystemNotification systemNotification,
                                        TimeSpan maxNotificationDedupeInterval)
        {
            this.metricsReporter = metricsReporter;
            this.MaxNotificationDedupeInterval = maxNotificationDedupeInterval;
            this.systemNotification = systemNotification;
        }

        public void Dispose()
        {
        }

        public void Register(IObservable<DriveStatus> publisher)
        {
            if (unsubscriber != null) Unsubscribe();
            unsubscriber = publisher.Subscribe(this);
        }

        public void Unsubscribe()
        {
            unsubscriber.Dispose();
            unsubscriber = null;
        }

        public void OnCompleted() => Unsubscribe();

        public void OnError(Exception error) => LOG.Error($"SystemPopupNotificationObserver observer received error", error);

        /**
        * Notifies the customer when the journal reports an error or a recovery from it.
        */
        public void OnNext(DriveStatus status)
        {
            if (status == null) return;

            // Local time is read once, so both checks and both stored times use the same instant.
            var now = DateTime.Now;

            // The stored time is updated only when a popup is actually shown, so suppressed errors
            // do not extend the quiet period.
            if (now.Subtract(lastOnRaiseToastDedupeTime) > this.MaxNotificationDedupeInterval &&
                status.JournalHandler.HasValue &&
                (status.JournalHandler.Value.EventType == JournalEventType.JournalError))
            {
                lastOnRaiseToastDedupeTime = now;
                ShowGenericErrorMessagePopupNotification(status);
            }

            if (now.Subtract(lastOnResolveToastDedupeTime) > this.MaxNotificationDedupeInterval &&
                 status.JournalHandler.HasValue &&
                 (status.JournalHandler.Value.EventType == JournalEventType.JournalSuccess))
            {
                lastOnResolveToastDedupeTime = now;
                // The recovery popup uses fixed resource text whatever the failure category.
                this.ShowPopupNotification(status, StringResources.PopupErrorRecoverySuccessMessage);
            }

            var message = JsonConvert.SerializeObject(status);
            LOG.Info($"SystemNotificationObserver observer received update: {message}");
        }

        private void ReportToastNotificationsMetrics(DriveStatus status)
        {
            // Records one count under the failure category for each popup shown; for example, a
            // LocalDiskSpaceLow error adds 1 to that category's ToastNotification count. Nothing
            // is recorded without journal data.
            status.JournalHandler.IfPresent(data =>
            {
                metricsReporter.RecordCount("ToastNotification", $"{data.FailureReasonCategory}", count: 1);
            });
        }

        private void ShowGenericErrorMessagePopupNotification(DriveStatus status)
        {
            // The error popup uses a generic message, not the category-specific text carried in
            // JournalFailureMessageInfo.
            systemNotification.ShowGenericErrorMessagePopupNotification();
            ReportToastNotificationsMetrics(status);
        }

        private void ShowPopupNotification(DriveStatus status, string notificationMessage)
        {
            systemNotification.ShowNotification(notificationMessage);
            ReportToastNotificationsMetrics(status);
        }

    }
}
