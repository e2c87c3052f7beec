using System;
using RenvaLia.StatusMonitor;

namespace RenvaLia.Native
{
    /// <summary>
    /// The icon of the drive in the system tray.
    /// </summary>
    public interface IIconSystemNotification
    {
        void SetIcon(DriveIconStatus status);
    }

    /// <summary>
    /// Pop-up messages of the drive.
    /// </summary>
    public interface IPopupSystemNotification
    {
        void ShowNotification(string message);

        void ShowGenericErrorMessagePopupNotification();
    }

    /// <summary>
    /// Runs an action on the thread that owns the user interface.
    /// </summary>
    public delegate void ActionExecutor(Action action);

    public delegate void WebBrowserOpener(string url);

    public delegate void CopyToClipboard(string text);
}

namespace RenvaLia.StatusMonitor
{
    public enum DriveIconStatus
    {
        Online,
        Offline,
        Error
    }

    /// <summary>
    /// An observer that subscribes itself to the publisher it is registered with.
    /// </summary>
    public interface IWDObserver<T> : IObserver<T>
    {
        void Register(IObservable<T> publisher);
    }
}

namespace RenvaLia.Util.Net
{
    using System.Collections.Immutable;
    using RenvaLia.Util;

    /// <summary>
    /// Tells why the drive is unavailable, by a check of its own; empty when it is available.
    /// </summary>
    public interface IAvailabilityDecider
    {
        IImmutableSet<UnavailableReason> Check();
    }
}
