/*
 * Base for observers that keep a system tray icon in step with drive status and network
 * availability. OnNext reacts only to statuses that carry journal handler data. An error sets the
 * icon to Error, while a success resets it and replays the tracker's current reasons through
 * OnNetworkStatusChange. That method runs through the ActionExecutor and switches between Online
 * and Offline, but leaves an Error icon alone. Subclasses supply SetUIItems to update the rest of
 * the UI for the reasons.
 */
using RenvaLia.Util;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Immutable;
using RenvaLia.Native;

namespace RenvaLia.StatusMonitor
{
    /**
    *  Generic observer that notifies users of synchronization state via system icon.
    *  This observer also listens for network status changes and sets the icon in a manner that 
    *  accurately reflects how the drive currently is performing. 
    */
    public abstract class SystemIconNotificationObserver<T> : IWDObserver<DriveStatus> where
        T : IIconSystemNotification
    {
        protected readonly ILog LOG;
        protected readonly ActionExecutor actionExecutor;
        protected readonly T systemNotification;
        protected readonly IAvailabilityTracker availabilityTracker;
        /// <summary>
        /// This field is static, so every instance of the same closed generic type shares it.
        /// Register on one instance disposes the subscription held by another.
        /// </summary>
        protected static IDisposable unsubscriber;
        /// <summary>
        /// Guards the icon status that OnNext and the ActionExecutor callback both read and write.
        /// </summary>
        protected readonly Object iconStatusLock = new Object();

        protected abstract void SetUIItems(IImmutableSet<UnavailableReason> reasons, DriveIconStatus driveIconStatus);

        public DriveIconStatus CurrentDriveIconStatus
        {
            get { lock (iconStatusLock) { return currentDriveIconStatus; } }
            set { lock (iconStatusLock) { currentDriveIconStatus = value; } }
        }

        /// <summary>
        /// The icon starts as Offline until the first availability or journal event arrives.
        /// </summary>
        public DriveIconStatus currentDriveIconStatus = DriveIconStatus.Offline;

        public SystemIconNotificationObserver(T systemNotification,
                                        IAvailabilityTracker availabilityTracker,
                                        ActionExecutor actionExecutor)
        {
            this.actionExecutor = actionExecutor;
            this.systemNotification = systemNotification;
            this.availabilityTracker = availabilityTracker;
            LOG = LogManager.GetLogger(GetType());
        }

        public void Register(IObservable<DriveStatus> publisher)
        {
            // Any earlier subscription is disposed first, so only the latest publisher drives
            // observers of this type.
            if (unsubscriber != null) Unsubscribe();
            unsubscriber = publisher.Subscribe(this);
        }

        internal void Unsubscribe()
        {
            unsubscriber.Dispose();
            unsubscriber = null;
        }

        public void OnCompleted() => Unsubscribe();

        public void OnError(Exception error) => LOG.Error($"{GetType().Name} observer received error", error);

        public void OnNetworkStatusChange(IAvailabilityTracker sender, IImmutableSet<UnavailableReason> reasons)
        {
            actionExecutor.Invoke(() =>
            {
                // Any unavailability reason means Offline, and an empty set means Online. For
                // example, the reasons {NO_NETWORK_CONNECTION} with the icon at Online switch it
                // to Offline.
                if (reasons.Count > 0)
                {
                    // An Error icon stays until a journal success clears it in OnNext, so network
                    // changes cannot hide an error. SetUIItems still runs in either case.
                    if (CurrentDriveIconStatus != DriveIconStatus.Error)
                    {
                        CurrentDriveIconStatus = DriveIconStatus.Offline;
                        systemNotification.SetIcon(DriveIconStatus.Offline);
                    }
                    SetUIItems(reasons, DriveIconStatus.Offline);
                }
                else
                {
                    if (CurrentDriveIconStatus != DriveIconStatus.Error)
                    {
                        CurrentDriveIconStatus = DriveIconStatus.Online;
                        systemNotification.SetIcon(DriveIconStatus.Online);
                    }
                    SetUIItems(reasons, DriveIconStatus.Online);
                }
            });
        }

        /**
        * Update the system icon if the DriveStatus provides information regarding it.
        */
        public void OnNext(DriveStatus status)
        {
            if (status == null) return;

            // Statuses without journal handler data leave the icon untouched and are not logged.
            if (status.JournalHandler.HasValue)
            {
                var journalHandlerData = status.JournalHandler.Value;
                String message;

                switch (journalHandlerData.EventType)
                {
                    case JournalEventType.JournalError:
                        CurrentDriveIconStatus = DriveIconStatus.Error;
                        systemNotification.SetIcon(DriveIconStatus.Error);
                        break;
                    case JournalEventType.JournalSuccess:
                        // Setting Offline first, rather than leaving Error, lets
                        // OnNetworkStatusChange, which skips Error icons, recompute Online or
                        // Offline from the tracker's current reasons.
                        CurrentDriveIconStatus = DriveIconStatus.Offline;
                        OnNetworkStatusChange(availabilityTracker, availabilityTracker.GetUnavailableReasons());
                        break;
                    default:
                        message = $"JournalHandlerData Event Type {journalHandlerData.EventType} unsupported.";
                        LOG.Error(message);
                        break;
                }

                // Logging happens for every journal status, including unsupported event types.
                message = JsonConvert.SerializeObject(status);
                LOG.Info($"{GetType().Name} observer received update: {message}");
            }
        }
    }
}
