using RenvaLia.FeatureManager;
using RenvaLia.Util;
using IxbeRex.Assets;
using IxbeRex.Exceptions;
using IxbeRex.Metrics;
using IxbeRex.Util;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using RenvaLia.FeatureManager.FeatureFetcher;

namespace RenvaLia.StatusMonitor
{
    /**
     * Observes and consolidates the status of multiple components into one DriveState to return to the user.
     */
    public class DriveStatusMonitor : Observable<DriveStatus>
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(DriveStatusMonitor));

        private readonly IFeatureManager featureManager;
        private readonly IMetricsReporter metricsReporter;
        private readonly TimeSpan MaxEventDedupeInterval;

        private readonly IDictionary<Type, DriveState> componentStates = new ConcurrentDictionary<Type, DriveState>();
        private readonly IList<IDisposable> unsubscribers = new List<IDisposable>();
        private readonly object NotifyLock = new object();

        private Optional<JournalFailureReasonCategory> previousJournalFailureReasonCategory = Optional.Empty<JournalFailureReasonCategory>();
        private DateTime previousOnRaiseDedupeNotificationTime = DateTime.MinValue;

        public DriveStatusMonitor(
            IFeatureManager featureManager,
            IMetricsReporter metricsReporter,
            TimeSpan maxEventDedupeInterval)
        {
            this.featureManager = Objects.RequireNonNull(featureManager);
            this.metricsReporter = metricsReporter;
            this.MaxEventDedupeInterval = maxEventDedupeInterval;
        }

        // Used only for testing.
        internal DriveStatusMonitor(IFeatureManager featureManager, IMetricsReporter metricsReporter)
            : this(featureManager, metricsReporter, TimeSpan.MaxValue)
        {
        }

        public virtual void Register(IObservable<JournalQueueStatus> publisher)
        {
            lock (this.unsubscribers)
                this.unsubscribers.Add(publisher.Subscribe(new JournalQueueStatusObserver(this)));
        }

        public virtual void Register(IObservable<FileSyncStatus> publisher)
        {
            lock (this.unsubscribers)
                this.unsubscribers.Add(publisher.Subscribe(new FileSyncStatusObserver(this)));
        }

        public virtual void Register(IObservable<JournalHandlerStatus> publisher)
        {
            lock (this.unsubscribers)
                this.unsubscribers.Add(publisher.Subscribe(new JournalHandlerStatusObserver(this)));
        }

        public virtual void UnsubscribeAll()
        {
            lock (this.unsubscribers)
            {
                foreach (var e in unsubscribers)
                    Functions.RunSafely(e.Dispose);

                this.unsubscribers.Clear();
            }
        }

        #region Private Methods

        /**
         * Re-notify only if the aggregated state changes or if it handles JournalHandlerStatus event.
         */
        private void Notify(DriveStatus status, Type componentType) =>
            Functions.RunSafely(() =>
            {
                if (!featureManager.IsFeatureEnabled(FeatureName.DeleteJournalErrorsFeature))
                {
                    if (!IsJournalHandlerEventNotifiable(status)) return;
                    var state = ConsolidateDriveState(status, componentType);
                    Notify(new DriveStatus(state, status.JournalHandler));
                }
            });

        /**
         * Checks if the JournalHandlerData is present and if the JournalHandlerFeature is enabled.
         * If both are true, checks if the JournalHandlerData is deemed duplicated or not.
         * Returns true if the event is not deduped.
         * Alternatively, returns true if the JournalHandler data is not present.
         * If JournalHandlerData is not present, the status should be communicated to the consumers for it impacts the "offline/online" status.
         * @param status DriveStatus that contains the JournalHandlerData.
         */
        private bool IsJournalHandlerEventNotifiable(DriveStatus status) =>
            !status.JournalHandler.HasValue ||
            (featureManager.IsFeatureEnabled(FeatureName.JournalReaderResultHandlerEnabled) && !IsJournalHandlerEventDeduped(status));

        /**
        * Two events are considered duplicated if the events are their JournalFailureReasonCategory is the same.
        * If the JournalFailureReasonCategory is different, it is no longer duplicated ( for it is a different event ).
        */
        private bool IsJournalHandlerEventDeduped(DriveStatus status)
        {
            lock (NotifyLock)
            {
                var now = DateTime.Now;

                if (status.JournalHandler.HasValue)
                {
                    var data = status.JournalHandler.Value;

                    if (IsOnResolveEvent(data)) previousOnRaiseDedupeNotificationTime = DateTime.MinValue;
                    else
                    {
                        if (now.Subtract(previousOnRaiseDedupeNotificationTime) > this.MaxEventDedupeInterval) previousOnRaiseDedupeNotificationTime = now;
                        else
                        {
                            if (IsJournalFailureReasonCategoryRepeated(data))
                            {
                                LOG.Info($"DriveStatusMonitor ${data.FailureReasonCategory} event deduped.");
                                return true;
                            }

                            previousOnRaiseDedupeNotificationTime = now;
                        }
                    }

                    previousJournalFailureReasonCategory = Optional.Of(data.FailureReasonCategory); // Cached the always present category,
                    metricsReporter.CreateReport(nameof(DriveStatusMonitor)).AddCount($"{data.FailureReasonCategory}", count: 1);
                }
                return false;
            }
        }

        /**
         * Checks if the JournalHandlerData is an on resolve event.
         * @param journalHandlerData Object that contains relevant data of the on resolve event.
         */
        private static bool IsOnResolveEvent(JournalHandlerData journalHandlerData) =>
            journalHandlerData.EventType.Equals(JournalEventType.JournalSuccess) &&
            journalHandlerData.FailureReasonCategory.Equals(JournalFailureReasonCategory.JournalFailuresCleared);

        /**
         * Checks if the JournalHandlerData contains a category that equals to the previous JournalHandlerData.
         * @param journalHandlerData Object that contains relevant data of the event.
         */
        private bool IsJournalFailureReasonCategoryRepeated(JournalHandlerData journalHandlerData) =>
            this.previousJournalFailureReasonCategory.HasValue &&
            this.previousJournalFailureReasonCategory.Value.Equals(journalHandlerData.FailureReasonCategory);

        /**
         * Combine statuses of the dependent components, and return a DriveState which is a reduction of all components together.
         *
         * Cases where we need to transition into Syncing: Some components are syncing. Start up.
         *
         * Cases where we transition into Error: Some component(s) is in Error.
         * @param status DriveStatus that is either notified by FileSyncStatusObserver or JournalHandlerStatusObserver.
         * @param componentType Determine which observer is notifying, currently supports either FileSyncStatusObserver or JournalHandlerStatusObserver.
         */
        private DriveState ConsolidateDriveState(DriveStatus status, Type componentType)
        {
            this.componentStates[componentType] = status.DriveState;
            var states = new HashSet<DriveState>(componentStates.Select(e => e.Value));

            if (states.Contains(DriveState.Syncing)) return DriveState.Syncing;
            if (states.Contains(DriveState.Error)) return DriveState.Error;
            return DriveState.UpToDate;
        }
        #endregion

        #region Observer Class
        private class FileSyncStatusObserver : IObserver<FileSyncStatus>
        {
            private readonly DriveStatusMonitor monitor;
            private readonly IDictionary<string, FileSyncState> syncState = new Dictionary<string, FileSyncState>();

            public FileSyncStatusObserver(DriveStatusMonitor monitor)
            {
                this.monitor = monitor;
            }

            public void OnNext(FileSyncStatus status)
            {
                if (IsUpload(status.State)) return;
                syncState[status.FullPath] = status.State;
                monitor.Notify(new DriveStatus(GetOverallState()), GetType());

                foreach (var e in syncState.Where(s => !IsSyncing(s.Value)).ToList())
                    this.syncState.Remove(e.Key);
            }

            private DriveState GetOverallState()
            {
                if (this.syncState.Any(e => IsSyncing(e.Value))) return DriveState.Syncing;
                if (this.syncState.Any(e => IsError(e.Value))) return DriveState.Error;
                return DriveState.UpToDate;
            }

            private static bool IsUpload(FileSyncState state) => state.Equals(FileSyncState.Uploading)
                                                               || state.Equals(FileSyncState.Uploaded)
                                                               || state.Equals(FileSyncState.UploadError);

            private static bool IsSyncing(FileSyncState state) => state.Equals(FileSyncState.Syncing)
                                                               || state.Equals(FileSyncState.Uploading);

            public static bool IsError(FileSyncState state) => state.Equals(FileSyncState.DownloadError)
                                                            || state.Equals(FileSyncState.UploadError);

            public void OnCompleted()
            {
            }

            public void OnError(Exception error) => LOG.Error("FileSyncStatusObserver received error with exception : ", error);
        }

        private class JournalHandlerStatusObserver : IObserver<JournalHandlerStatus>
        {
            private readonly DriveStatusMonitor monitor;
            public JournalHandlerStatusObserver(DriveStatusMonitor monitor) => this.monitor = monitor;

            public void OnNext(JournalHandlerStatus status) => monitor.Notify(new DriveStatus(status), GetType());

            public void OnCompleted()
            {
            }

            public void OnError(Exception error) => LOG.Error("JournalHandlerStatusObserver received error with exception : ", error);
        }

        private class JournalQueueStatusObserver : IObserver<JournalQueueStatus>
        {
            private readonly DriveStatusMonitor monitor;
            public JournalQueueStatusObserver(DriveStatusMonitor monitor) => this.monitor = monitor;

            public void OnNext(JournalQueueStatus status) => monitor.Notify(new DriveStatus(status), GetType());

            public void OnCompleted()
            {
            }

            public void OnError(Exception error) => LOG.Error("JournalQueueStatusObserver received error with exception : ", error);
        }
        #endregion
    }

}
