/*
 * Wraps one Windows NotifyIcon, queuing icon, tooltip, menu, click-handler and balloon changes on
 * an ITaskExecutor instead of applying them on the caller's thread. ToolStripMenuItemExt only adds
 * constructors that set text, an optional image and a click handler. Single and double clicks both
 * land in SystemTrayIcon_MouseClick, which records a usage metric. Depending on button and click
 * count, it then calls the stored left or right handler or shows the version balloon.
 * UpdateVisibleItemsInContextMenu works on the strip installed by SetContextMenu, showing or
 * hiding its existing items.
 */
using RenvaLia;
using RenvaLia.Native;
using RenvaLia.StatusMonitor;
using RenvaLia.Util;
using AlbeRix.Util;
using IxbeRex.Assets;
using IxbeRex.Metrics;
using IxbeRex.Util;
using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using IDriveIPCService = DordeLix.IPC.IWDWinClientIPCService;
using RenvaLia.FeatureManager;
using IxbeRex;
using AlbeRix.WorkDocs;
using RenvaLia.FeatureManager.FeatureFetcher;

namespace AlbeRix.View.SystemTray
{
    /// <summary>
    /// An override to ToolStripMenuItem with extra constructors
    /// </summary>
    class ToolStripMenuItemExt : ToolStripMenuItem
    {
        public ToolStripMenuItemExt(string text, EventHandler eventHandler) : this(text, null, eventHandler)
        {

        }

        /// <summary>
        /// A null image keeps the default; adding a null handler to Click is allowed and leaves the
        /// item without an action, as for a submenu parent.
        /// </summary>
        public ToolStripMenuItemExt(string text, Image image, EventHandler eventHandler)
        {
            Text = text;
            if (image != null)
            {
                Image = image;
            }

            Click += eventHandler;
        }
    }

    /// <summary>
    /// The icon that appears in the System Tray that the user may interact with.
    /// </summary>
    public class WindowsTraySystemNotification : IWindowsSystemNotification, IIconSystemNotification, ISystemNotification, IDisposable, IPopupSystemNotification
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(WindowsTraySystemNotification));

        private readonly ITaskExecutor executor;
        private readonly NotifyIcon systemTrayIcon;
        private readonly string versionStr;
        /// <summary>
        /// Each holds at most one handler, replaced on the executor by the Set...ClickEventHandler
        /// methods and read when a click arrives.
        /// </summary>
        private EventHandler singleLeftClickHandler;
        private EventHandler singleRightClickHandler;
        private IMetricsReporter metricsReporter;

        public WindowsTraySystemNotification(ITaskExecutor executor, IMetricsReporter metricsReporter)
        {
            this.executor = executor;
            this.metricsReporter = metricsReporter;
            systemTrayIcon = new NotifyIcon();
            // Offline icon and bare application name until SetIcon and SetText change them.
            systemTrayIcon.Icon = Properties.Resources.OfflineIcon;
            systemTrayIcon.Text = StringResources.Application_Name;
            systemTrayIcon.MouseClick += SystemTrayIcon_MouseClick;
            // Double clicks share the single-click handler, which tells them apart by click count.
            systemTrayIcon.MouseDoubleClick += SystemTrayIcon_MouseClick;

            versionStr = Constants.VERSION.ToString();
            BuildType buildType = Constants.BUILD_TYPE;
            // Non-PROD builds append "-" and the build type's description to the version shown on
            // double click.
            if (buildType != BuildType.PROD)
            {
                versionStr = versionStr + "-" + EnumExtension.Description(buildType);
            }
        }

        /// <summary>
        /// The icon is chosen on the calling thread and only the assignment is queued; an unlisted
        /// status is logged and the current icon kept.
        /// </summary>
        public void SetIcon(DriveIconStatus driveIconStatus)
        {
            Icon driveIcon = null;

            switch (driveIconStatus)
            {
                case DriveIconStatus.Online:
                    driveIcon = Properties.Resources.DefaultIcon;
                    break;
                case DriveIconStatus.Offline:
                    driveIcon = Properties.Resources.OfflineIcon;
                    break;
                case DriveIconStatus.Error:
                    driveIcon = Properties.Resources.ErrorIcon;
                    break;
                default:
                    LOG.Error($"SetIcon called with unsupported DriveIconStatus {driveIconStatus}, action ignored.");
                    return;
            }

            executor.Submit(() => { systemTrayIcon.Icon = driveIcon; });
        }

        public void SetText(Optional<string> text)
        {
            // With a value the tooltip becomes the application name, a newline and the status;
            // with none it is just the application name.
            var fullStatus = text.HasValue ? "\n" + text.Value : "";
            LOG.Info("Status: " + text);
            fullStatus = StringResources.Application_Name + fullStatus;
            // Read on the calling thread, this check queues work only when the text differs.
            if (systemTrayIcon.Text != fullStatus)
            {
                executor.Submit(() => {
                    try
                    {
                        systemTrayIcon.Text = fullStatus;
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        // The tooltip text is too long for Windows; the best we can do is only display the App name
                        systemTrayIcon.Text = StringResources.Application_Name;
                    }
                });
            }
        }

        /// <summary>
        /// The contextMenu may not be set yet when submitted.
        /// </summary>
        /// <param name="menuItems"></param>
        public void SetContextMenu(List<ToolStripItem> menuItems)
        {
            // The old strip is hidden and disposed before a new one is filled with the given items
            // in list order.
            executor.Submit(() =>
            {
                // Free up resources associated with currently set context menu if any
                ContextMenuStrip toBeReplacedContextMenu = systemTrayIcon.ContextMenuStrip;

                if (toBeReplacedContextMenu != null)
                {
                    toBeReplacedContextMenu.Hide();
                    toBeReplacedContextMenu.Dispose();
                }
                
                // https://stackoverflow.com/questions/14808887/how-to-dispose-notifyicons-contextmenustrip
                ContextMenuStrip contextMenuStrip = new ContextMenuStrip();
                contextMenuStrip.Items.AddRange(menuItems.ToArray());

                systemTrayIcon.ContextMenuStrip = contextMenuStrip;
            });
        }

        /// <summary>
        /// Only top-level items of the current strip are visited: each is shown exactly when the
        /// set contains it, and set entries absent from the strip are ignored.
        /// </summary>
        public virtual void UpdateVisibleItemsInContextMenu(ISet<ToolStripItem> visibleMenuItems)
        {
            executor.Submit(() =>
            {
                ContextMenuStrip contextMenuStrip = systemTrayIcon.ContextMenuStrip;

                // https://social.msdn.microsoft.com/Forums/en-US/593d10b6-34a5-4121-93be-b738a3c99697/issue-with-tooltip-and-contextmenustrip?forum=winforms
                // It's to workaround weird visual update behaviour on Win, seems this
                // menu is Open and calling setVisible followed by Show will throw off visual update.
                // Close/Hide on the MenuStrip handles this
                contextMenuStrip.Hide();

                foreach (ToolStripItem menuItem in contextMenuStrip.Items)
                {
                    menuItem.Visible = visibleMenuItems.Contains(menuItem);
                }
            });
        }

        /// <summary>
        /// Setting the field to null before adding replaces any earlier handler rather than
        /// stacking delegates; passing null leaves none.
        /// </summary>
        public void SetLeftClickEventHandler(EventHandler onClick)
        {
            executor.Submit(() =>
            {
                singleLeftClickHandler = null;
                singleLeftClickHandler += onClick;
            });
        }

        public void SetRightClickEventHandler(EventHandler onClick)
        {
            executor.Submit(() =>
            {
                singleRightClickHandler = null;
                singleRightClickHandler += onClick;
            });
        }

        /// <summary>
        /// Queues two separate tasks that give both buttons the same handler.
        /// </summary>
        public void SetClickEventHandler(EventHandler onClick)
        {
            SetLeftClickEventHandler(onClick);
            SetRightClickEventHandler(onClick);
        }


        public virtual void ShowNotification(String notificationText)
        {
            LOG.Info(notificationText);

            executor.Submit(() =>
            {
                // 30 seconds converted to 30000 milliseconds for the balloon timeout.
                systemTrayIcon.ShowBalloonTip((int)TimeSpan.FromSeconds(30).TotalMilliseconds, StringResources.SysTray_Notification_Title, notificationText, ToolTipIcon.None);
            });
        }

        /// <summary>
        /// Blocks the calling thread for the delay after queuing; since the balloon runs on the
        /// executor, the wait does not ensure it has appeared.
        /// </summary>
        public void ShowNotification(String notificationText, TimeSpan delay)
        {
            ShowNotification(notificationText);
            Thread.Sleep(delay);
        }

        public virtual void ShowGenericErrorMessagePopupNotification()
        {
            ShowNotification(StringResources.PopupGenericWindowsErrorMessage);
        }

        /// <summary>
        /// Runs on the caller's thread, not through the executor.
        /// </summary>
        public void Show()
        {
            systemTrayIcon.Visible = true;
        }

        /// <summary>
        /// Only the NotifyIcon is disposed here; items passed to SetContextMenu are not.
        /// </summary>
        public void Dispose()
        {
            systemTrayIcon.Dispose();
        }

        /// <summary>
        /// Gets notification icon text.
        /// </summary>
        /// <returns></returns>
        internal string GetText()
        {
            return systemTrayIcon.Text;
        }

        private void SystemTrayIcon_MouseClick(object sender, MouseEventArgs e)
        {
            // Recorded for every delivered mouse event whatever the button; buttons other than
            // left and right do nothing else.
            metricsReporter.RecordCount(Constants.UI_USAGE_METRIC_NAME, "Windows.SystemTrayIcon", 1.0D);

            if (e.Button == MouseButtons.Left)
            {
                HandleMouseClick(sender, e, singleLeftClickHandler);
            }
            else if (e.Button == MouseButtons.Right)
            {
                HandleMouseClick(sender, e, singleRightClickHandler);
            }
        }

        /// <summary>
        /// Click count 0 runs the handler if set, 2 shows the version balloon, any other count is
        /// ignored.
        /// </summary>
        private void HandleMouseClick(object sender, MouseEventArgs e, EventHandler handler)
        {
            if (e.Clicks == 0)
            {
                // Single click.
                if (handler != null)
                {
                    handler(sender, e);
                }
            }
            else if (e.Clicks == 2)
            {
                // Double click.
                ShowNotification(string.Format(StringResources.SysTray_Notification_AppVersion, versionStr));
            }
        }
    }
}
