/*
 * Adds a shell context menu for the files and folders that Windows Explorer hands to it, building
 * the menu from option flags supplied by a separate process over IPC. Explorer calls CanShowMenu
 * first, which asks the IPC server for the options of the single selected path and keeps them;
 * CreateMenu then turns those flags into a submenu whose click handlers send further IPC requests.
 * All instances share one static IPC client, which is rebuilt and retried once when a call fails.
 * A static metrics reporter wraps every step, is refreshed on each entry point, and is rebuilt
 * when the cached developer flag changes or its preparation fails.
 */
using DordeLix.IPC;
using DordeLix.IPC.Client;
using IxbeRex;
using IxbeRex.Assets;
using IxbeRex.IPC;
using IxbeRex.Metrics;
using IxbeRex.User;
using IxbeRex.Util;
using JaldaTec.Properties;
using JaldaTec.Util;
using SharpShell.Attributes;
using SharpShell.SharpContextMenu;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using WinClientCommon;
using static IxbeRex.Metrics.MetricsUtils;
using Timer = System.Threading.Timer;

namespace JaldaTec.ContextMenu
{
    /// <summary>
    /// The registrations make Explorer load this menu for folders, for the empty background of a
    /// folder view, and for every file type; CanShowMenu decides per invocation whether anything
    /// actually appears.
    /// </summary>
    [ComVisible(true)]
    [COMServerAssociation(AssociationType.Directory)]
    [COMServerAssociation(AssociationType.DirectoryBackground)]
    [COMServerAssociation(AssociationType.AllFiles)]
    public class WorkDriveContextMenu : SharpContextMenu
    {
        private static readonly log4net.ILog LOG = ShellUtils.GetLogger(typeof(WorkDriveContextMenu));

        /// <summary>
        /// Overwritten through the out parameter of IPCServiceClientFactory.Instantiate each time a
        /// new IPC client is created.
        /// </summary>
        private static string MountPoint;

        /// <summary>
        /// Shared by all instances; it is set to null after a failed call so that the next call
        /// creates a new client instead of reusing the broken one.
        /// </summary>
        private static IWDWinClientIPCService ipcClient = null;

        /// <summary>
        /// Written by CanShowMenu and read by CreateMenu, so CreateMenu depends on CanShowMenu
        /// having returned true on the same instance; if it is still null, the exception is caught
        /// and an empty strip is returned.
        /// </summary>
        private ContextMenuOption contextMenuOption;

        /// <summary>
        /// Replaced whenever the reporter is reinitialized, so callers should take the current
        /// instance from GetMetricsReporter rather than keep an old one.
        /// </summary>
        private static IMetricsReporter metricsReporterInstance;

        private static readonly TimeSpan METRICS_REPORTING_PERIOD = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Loaded over IPC through GetUserInfoInstrumented and reused for up to USER_INFO_TTL
        /// before it is fetched again.
        /// </summary>
        private static CachedEntity<UserInfo> cachedUserInfo;

        private static readonly TimeSpan USER_INFO_TTL = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Loaded over IPC through GetIsDevInstrumented; reading it can throw, because that loader
        /// does not swallow IPC failures.
        /// </summary>
        private static CachedEntity<bool> cachedIsDev;

        private static readonly TimeSpan IS_DEV_TTL = TimeSpan.FromMinutes(30);

        /// <summary>
        /// The developer flag the current reporter was built with; it starts false to match the
        /// default of InitializeMetricsReporterInstance, so the first mismatch with cachedIsDev
        /// triggers a rebuild.
        /// </summary>
        private static bool isDev = false;

        /// <summary>
        /// Timers belonging to the current reporter; they are kept so they can be disposed before a
        /// replacement reporter is created.
        /// </summary>
        private static IList<Timer> metricsTimers;

        /// <summary>
        /// Runs once before the type is first used; an exception escaping here would surface as a
        /// TypeInitializationException on every later use of the class.
        /// </summary>
        static WorkDriveContextMenu()
        {
            InitializeMetricsReporter();
        }

        /// <summary>
        /// Determines whether this instance can show the context menu.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance can show the context menu; otherwise, <c>false</c>.
        /// </returns>
        protected override bool CanShowMenu()
        {
            // Declared outside the try block so the catch can log whichever path was reached; it
            // remains null if the failure happens before a path is read.
            string path = null;
            try
            {
                // Called on every invocation because it may rebuild the reporter or refresh the
                // user info before this report is created.
                var metricsReporter = GetMetricsReporter();
                return metricsReporter.CreateReport("WorkDriveContextMenu.CanShowMenu").Instrument(local: () =>
                {
                    // Cleared first so that a menu decision left over from an earlier call on this
                    // instance cannot reach CreateMenu when this call returns false.
                    this.contextMenuOption = null;
                    // Only a single selection gets the menu; no selection or several selected
                    // items return false without any IPC request.
                    if (SelectedItemPaths == null || SelectedItemPaths.Count() != 1)
                    {
                        return false;
                    }

                    // The two-argument InvokeIpcServer overload consumes IPC failures, so an
                    // unreachable server yields ContextMenuOption.NONE; if NONE carries no option
                    // bits, the check below then returns false.
                    path = SelectedItemPaths.First();

                    // Add IPC request to fetch contextMenuOption for the path
                    ContextMenuOption contextMenuOption = metricsReporter.CreateReport("IPC.GetContextMenuOptions").Instrument(
                        local: () => InvokeIpcServer((ipc) => ipc.GetContextMenuOptions(path), ContextMenuOption.NONE));

                    // Returning false will not show the menu
                    if (contextMenuOption.ContextMenuOptions == 0)
                    {
                        return false;
                    }

                    // Stored only when at least one option bit is set, because CreateMenu builds
                    // the menu from this snapshot and does not query the server again.
                    this.contextMenuOption = contextMenuOption;

                    return true;
                });
            }
            catch (Exception e)
            {
                // Exceptions raised by the metrics wrapper or by GetMetricsReporter end up here
                // and hide the menu instead of reaching Explorer.
                LOG.Error($"Error occurred in {nameof(CanShowMenu)} for path: {path}", e);
                return false;
            }
        }

        /// <summary>
        /// Creates the context menu. This can be a single menu item or a tree of them.
        /// </summary>
        /// <returns>
        /// The context menu for the shell context menu.
        /// </returns>
        protected override System.Windows.Forms.ContextMenuStrip CreateMenu()
        {
            // Declared outside the try block so the catch can dispose a strip that was only partly
            // built.
            ContextMenuStrip menu = null;
            string path = null;
            try
            {
                var metricsReporter = GetMetricsReporter();
                return metricsReporter.CreateReport("WorkDriveContextMenu.CreateMenu").Instrument(local: () =>
                {
                    menu = new ContextMenuStrip();
                    // Relies on CanShowMenu having already confirmed that exactly one path is
                    // selected.
                    path = SelectedItemPaths.First();

                    // Every option below is added to this item's drop-down, so Explorer shows a
                    // single top-level entry that carries the submenu icon.
                    var menuItem = new ToolStripMenuItem
                    {
                        Text = StringResources.ContextMenu_MenuTitle,
                        Image = Resources.MenuSubMenuIcon
                    };
                    menu.Items.Add(menuItem);

                    // Search
                    if ((contextMenuOption.ContextMenuOptions & (int)MenuOption.SEARCH) == (int)MenuOption.SEARCH)
                    {
                        // Each option is shown only when all bits of its flag are set: if the
                        // server returned SEARCH and LOCK combined, ANDing with SEARCH gives
                        // SEARCH back, so this item is added and the LOCK block further down is
                        // also entered.
                        var item = new ToolStripMenuItem
                        {
                            Text = StringResources.SysTray_Menu_Search
                        };
                        // Handlers capture the reporter that was current when the menu was built,
                        // so a click after a later reinitialization still reports through that
                        // captured instance.
                        item.Click += (sender, args) => metricsReporter.CreateReport("IPC.Search").Instrument(
                            local: () => InvokeIpcServer((ipc) => ipc.InitiateSearch()));
                        menuItem.DropDownItems.Add(item);
                    }

                    // CopyLink
                    if ((contextMenuOption.ContextMenuOptions & (int)MenuOption.COPY_LINK) == (int)MenuOption.COPY_LINK)
                    {
                        var item = new ToolStripMenuItem
                        {
                            Text = StringResources.ContextMenu_CopyWebLink
                        };
                        // Success or failure is reported to the user in a message box by
                        // CopyLinkHandler.
                        item.Click += (sender, args) => CopyLinkHandler(metricsReporter);
                        menuItem.DropDownItems.Add(item);
                    }

                    // OpenInWeb
                    if ((contextMenuOption.ContextMenuOptions & (int)MenuOption.OPEN_IN_BROWSER) == (int)MenuOption.OPEN_IN_BROWSER)
                    {
                        var item = new ToolStripMenuItem
                        {
                            Text = StringResources.ContextMenu_OpenInWebBrowser
                        };
                        item.Click += (sender, args) => OpenInWebHandler(metricsReporter);
                        menuItem.DropDownItems.Add(item);
                    }

                    // ShareResource
                    if ((contextMenuOption.ContextMenuOptions & (int)MenuOption.SHARE_IN_BROWSER) == (int)MenuOption.SHARE_IN_BROWSER)
                    {
                        var item = new ToolStripMenuItem
                        {
                            Text = StringResources.ContextMenu_Share
                        };
                        item.Click += (sender, args) => ShareResourceHandler(metricsReporter);
                        menuItem.DropDownItems.Add(item);
                    }

                    // ToggleFavorite
                    if ((contextMenuOption.ContextMenuOptions & (int)MenuOption.FAVORITE) == (int)MenuOption.FAVORITE)
                    {
                        // The favorite state is captured when the menu is built, so both the label
                        // and whether a click deletes or creates the favorite reflect the server's
                        // answer at that moment.
                        var favorite = contextMenuOption.Params.Favorite;
                        var item = new ToolStripMenuItem
                        {
                            Text = favorite ? StringResources.ContextMenu_FavoriteRemove : StringResources.ContextMenu_FavoriteCreate
                        };
                        // The metric name follows the same captured flag, so the report matches
                        // the operation that is actually sent.
                        item.Click += (sender, args) => metricsReporter.CreateReport(favorite ? "IPC.DeleteFavorite" : "IPC.CreateFavorite").Instrument(
                            local: () => InvokeIpcServer((ipc) =>
                            {
                                if (favorite)
                                {
                                    ipc.DeleteFavorite(path);
                                }
                                else
                                {
                                    ipc.CreateFavorite(path);
                                }
                            }));
                        menuItem.DropDownItems.Add(item);
                    }

                    // Lock/Edit/Unlock
                    if ((contextMenuOption.ContextMenuOptions & (int)MenuOption.LOCK) == (int)MenuOption.LOCK)
                    {
                        var item = new ToolStripMenuItem();
                        // Only LOCKABLE and UNLOCKABLE attach a click handler; for those cases
                        // lockState.Value cannot throw because the case label matched a non-null
                        // value.
                        LockState? lockState = contextMenuOption.Params.LockState;
                        switch (lockState)
                        {
                            case LockState.LOCKABLE:
                                item.Text = StringResources.ContextMenu_LockAndEdit;
                                item.Click += (sender, args) => LockHandler(lockState.Value, metricsReporter);
                                break;
                            case LockState.UNLOCKABLE:
                                item.Text = StringResources.ContextMenu_Unlock;
                                item.Click += (sender, args) => LockHandler(lockState.Value, metricsReporter);
                                break;
                            case LockState.LOCKED:
                                item.Text = StringResources.ContextMenu_Locked;
                                // A LOCKED item is shown disabled, so it only informs the user and
                                // cannot be clicked.
                                item.Enabled = false;
                                break;
                        }
                        menuItem.DropDownItems.Add(item);
                    }

                    // OpenDriveInWeb
                    if ((contextMenuOption.ContextMenuOptions & (int)MenuOption.OPEN_DRIVE_IN_BROWSER) == (int)MenuOption.OPEN_DRIVE_IN_BROWSER)
                    {
                        var item = new ToolStripMenuItem
                        {
                            Text = StringResources.SysTray_Menu_OpenDriveInWeb
                        };
                        item.Click += (sender, args) => metricsReporter.CreateReport("IPC.OpenMyDocumentsInDefaultWebBrowser").Instrument(
                            local: () => InvokeIpcServer((ipc) => ipc.OpenMyDocumentsInDefaultWebBrowser()));
                        menuItem.DropDownItems.Add(item);

                        // Add Separator after OpenInWebMenuItem
                        menuItem.DropDownItems.Add(new ToolStripSeparator());
                    }

                    // SyncFavorites
                    bool syncFavorites = (contextMenuOption.ContextMenuOptions & (int)MenuOption.SYNC_FAVORITES) == (int)MenuOption.SYNC_FAVORITES;
                    if (syncFavorites)
                    {
                        var item = new ToolStripMenuItem
                        {
                            Text = StringResources.SysTray_Menu_SyncFavorites,
                            Checked = contextMenuOption.Params.IsSyncFavoritesEnable
                        };
                        item.Click += (sender, args) => metricsReporter.CreateReport("IPC.SwitchSyncFavoritesStatus").Instrument(
                            local: () => InvokeIpcServer((ipc) => ipc.SwitchSyncFavoritesStatus()));
                        menuItem.DropDownItems.Add(item);
                    }

                    // OfflineMode
                    bool offlineMode = (contextMenuOption.ContextMenuOptions & (int)MenuOption.OFFLINE_MODE) == (int)MenuOption.OFFLINE_MODE;
                    if (offlineMode)
                    {
                        var item = new ToolStripMenuItem
                        {
                            Text = StringResources.SysTray_Menu_OfflineModeSwitch,
                            Checked = contextMenuOption.Params.IsOfflineModeEnable
                        };
                        item.Click += (sender, args) => metricsReporter.CreateReport("IPC.SwitchOfflineModeStatus").Instrument(
                            local: () => InvokeIpcServer((ipc) => ipc.SwitchOfflineModeStatus()));
                        menuItem.DropDownItems.Add(item);
                    }

                    // One shared separator follows the toggles when either of them is present.
                    if (syncFavorites || offlineMode)
                    {
                        // Add Separator after "Sync Favorites" and "Offline Mode" sections
                        menuItem.DropDownItems.Add(new ToolStripSeparator());
                    }

                    // Help
                    bool uploadLogs = (contextMenuOption.ContextMenuOptions & (int)MenuOption.REPORT_ISSUE) == (int)MenuOption.REPORT_ISSUE;
                    bool openRecoveredFiles = (contextMenuOption.ContextMenuOptions & (int)MenuOption.OPEN_RECOVERED_FILES) == (int)MenuOption.OPEN_RECOVERED_FILES;
                    // The Help submenu is created only when log upload or recovered files is
                    // enabled; its items are added before the submenu itself is added to the main
                    // menu.
                    if (uploadLogs || openRecoveredFiles)
                    {
                        var helpMenuItem = new ToolStripMenuItem(StringResources.SysTray_Menu_Help);

                        if (uploadLogs)
                        {
                            var uploadLogsMenuItem = new ToolStripMenuItem
                            {
                                Text = StringResources.SysTray_Menu_UploadLogs
                            };
                            uploadLogsMenuItem.Click += (sender, args) => metricsReporter.CreateReport("IPC.InitiateLogUpload").Instrument(
                                local: () => InvokeIpcServer((ipc) => ipc.InitiateLogUpload()));
                            helpMenuItem.DropDownItems.Add(uploadLogsMenuItem);
                        }

                        if (openRecoveredFiles)
                        {
                            var openRecoveredFilesMenuItem = new ToolStripMenuItem
                            {
                                Text = StringResources.SysTray_Menu_OpenRecoveredFiles
                            };
                            openRecoveredFilesMenuItem.Click += (sender, args) => metricsReporter.CreateReport("IPC.OpenRecoveredFiles").Instrument(
                                local: () => InvokeIpcServer((ipc) => ipc.OpenRecoveredFiles()));
                            helpMenuItem.DropDownItems.Add(openRecoveredFilesMenuItem);
                        }

                        // OpenUserGuideMenuItem
                        if ((contextMenuOption.ContextMenuOptions & (int)MenuOption.USER_GUIDE) == (int)MenuOption.USER_GUIDE)
                        {
                            // This flag is tested only inside the Help block, so USER_GUIDE alone,
                            // without REPORT_ISSUE or OPEN_RECOVERED_FILES, adds nothing.
                            var openUserGuideMenuItem = new ToolStripMenuItem(StringResources.SysTray_Menu_Help_User_Guide);
                            openUserGuideMenuItem.Click += (sender, args) => metricsReporter.CreateReport("IPC.OpenUserGuideMenuItem").Instrument(
                                local: () => InvokeIpcServer((ipc) => ipc.OpenUserGuideInDefaultWebBrowser()));
                            helpMenuItem.DropDownItems.Add(openUserGuideMenuItem);
                        }

                        menuItem.DropDownItems.Add(helpMenuItem);

                        // Add Separator after Help
                        menuItem.DropDownItems.Add(new ToolStripSeparator());
                    }

                    // DeregisterDrive
                    if ((contextMenuOption.ContextMenuOptions & (int)MenuOption.DEREGISTER_DRIVE) == (int)MenuOption.DEREGISTER_DRIVE)
                    {
                        var deregisterDriveMenuItem = new ToolStripMenuItem
                        {
                            Text = StringResources.SysTray_Menu_Change_WorkDocs_Site
                        };
                        // Asks the server process to deregister the drive and exit, through the
                        // exception-consuming Action overload.
                        deregisterDriveMenuItem.Click += (sender, args) => metricsReporter.CreateReport("IPC.DeregisterDrive").Instrument(
                            local: () => InvokeIpcServer((ipc) => ipc.DeregisterAndExitApp()));
                        menuItem.DropDownItems.Add(deregisterDriveMenuItem);
                    }

                    // Exit
                    if ((contextMenuOption.ContextMenuOptions & (int)MenuOption.UNMOUNT_DRIVE) == (int)MenuOption.UNMOUNT_DRIVE)
                    {
                        var exitMenuItem = new ToolStripMenuItem
                        {
                            Text = StringResources.SysTray_Menu_Exit
                        };
                        exitMenuItem.Click += (sender, args) =>
                            metricsReporter.CreateReport("IPC.ExitApp").Instrument(
                            local: () => InvokeIpcServer((ipc) => ipc.ExitApp()));
                        menuItem.DropDownItems.Add(exitMenuItem);
                    }

                    return menu;
                });
            }
            catch (Exception e)
            {
                // On any failure the partial strip is disposed and an empty strip is returned, so
                // the shell still receives a menu object.
                LOG.Error($"Error occurred in {nameof(CreateMenu)} for path: {path}", e);
                menu?.Dispose();
                return new ContextMenuStrip();
            }
        }

        /// <summary>
        /// Asks the server to copy the web link of the selected path and reports the result in a
        /// message box. IPC failures already become false through the default value; the catch also
        /// turns exceptions from the metrics wrapper into false.
        /// </summary>
        private void CopyLinkHandler(IMetricsReporter metricsReporter)
        {
            var path = SelectedItemPaths.First();
            bool copyLinkSuccessful;
            try
            {
                copyLinkSuccessful = metricsReporter.CreateReport("IPC.CopyResourceWebLink").Instrument(
                    local: () => InvokeIpcServer((ipc) => ipc.CopyResourceWebLink(path), false));
            }
            catch
            {
                copyLinkSuccessful = false;
            }

            if (copyLinkSuccessful)
            {
                MessageBox.Show(string.Format(StringResources.Alert_LinkCopied, Path.GetFileName(path)), StringResources.ContextMenu_MenuTitle);
            }
            else
            {
                MessageBox.Show(string.Format(StringResources.Alert_LinkCopyFailed, Path.GetFileName(path)), StringResources.ContextMenu_MenuTitle);
            }
        }

        /// <summary>
        /// Asks the server to open the selected path in the default browser; a message box appears
        /// only when the request returns false or throws.
        /// </summary>
        private void OpenInWebHandler(IMetricsReporter metricsReporter)
        {
            var path = SelectedItemPaths.First();
            bool openInWebSuccessful;
            try
            {
                openInWebSuccessful = metricsReporter.CreateReport("IPC.OpenInDefaultWebBrowser").Instrument(
                    local: () => InvokeIpcServer((ipc) => ipc.OpenInDefaultWebBrowser(path), false));
            }
            catch
            {
                openInWebSuccessful = false;
            }

            if (!openInWebSuccessful)
            {
                MessageBox.Show(string.Format(StringResources.Alert_OpenInWebFailed, Path.GetFileName(path)), StringResources.ContextMenu_MenuTitle);
            }
        }

        /// <summary>
        /// Same flow as OpenInWebHandler, but for sharing, and the failure message uses the same
        /// open-in-web text.
        /// </summary>
        private void ShareResourceHandler(IMetricsReporter metricsReporter)
        {
            var path = SelectedItemPaths.First();
            bool shareResourceSuccessful;
            try
            {
                shareResourceSuccessful = metricsReporter.CreateReport("IPC.ShareResourceInDefaultWebBrowser").Instrument(
                local: () => InvokeIpcServer((ipc) => ipc.ShareResourceInDefaultWebBrowser(path), false));
            }
            catch
            {
                shareResourceSuccessful = false;
            }

            if (!shareResourceSuccessful)
            {
                // A TopMost form is passed as the owner so the message box is placed above other
                // windows; the form itself is never shown.
                var invisibleOwner = new Form { TopMost = true };
                MessageBox.Show(invisibleOwner, string.Format(StringResources.Alert_OpenInWebFailed, Path.GetFileName(path)), StringResources.ContextMenu_MenuTitle);
            }
        }

        /// <summary>
        /// Chooses the IPC operation and the metric name from the lock state; any other state,
        /// LOCKED included, returns without a request or a message.
        /// </summary>
        private void LockHandler(LockState lockState, IMetricsReporter metricsReporter)
        {
            var path = SelectedItemPaths.First();
            Action<IWDWinClientIPCService> op;
            MetricsReport metricsReport;
            switch (lockState)
            {
                case LockState.LOCKABLE:
                    op = (ipc) =>
                    {
                        ipc.Lock(path);
                    };
                    metricsReport = metricsReporter.CreateReport("IPC.Lock");
                    break;
                case LockState.UNLOCKABLE:
                    op = (ipc) =>
                    {
                        ipc.Unlock(path);
                    };
                    metricsReport = metricsReporter.CreateReport("IPC.Unlock");
                    break;
                default:
                    return;
            }

            // Starts false and stays false if the call throws, so the failure message covers both
            // a logged exception and a consumed IPC failure.
            var lockActionSuccessful = false;
            try
            {
                lockActionSuccessful = metricsReport.Instrument(
                    local: () => InvokeIpcServer(
                        (ipc) =>
                        {
                            // The operation returns nothing, so returning true marks a call that
                            // completed; a failed call instead yields the default false from the
                            // consuming overload.
                            op(ipc);
                            return true;
                        }, false));
            }
            catch (Exception e)
            {
                LOG.Error($"Error occurred while applying lockstate : {lockState} to path : {path}", e);
            }

            if (!lockActionSuccessful)
            {
                var invisibleOwner = new Form { TopMost = true };
                // The format arguments are the lock state itself and the file name of the selected
                // path.
                MessageBox.Show(invisibleOwner, string.Format(StringResources.Alert_LockAction_Failed, lockState, Path.GetFileName(path)), StringResources.ContextMenu_MenuTitle);
            }
        }

        /// <summary>
        /// Consumes a failure on the retried call and returns defaultResult in its place.
        /// </summary>
        private static T InvokeIpcServer<T>(Func<IWDWinClientIPCService, T> serverOperation, T defaultResult)
        {
            return InvokeIpcServer<T>(serverOperation, true, defaultResult);
        }

        /// <summary>
        /// Does not consume failures: if the retry after reconnecting also fails, the exception
        /// reaches the caller, which is how the cached loaders see IPC errors.
        /// </summary>
        private static T InvokeIpcServer<T>(Func<IWDWinClientIPCService, T> serverOperation)
        {
            return InvokeIpcServer<T>(serverOperation, false, default(T));
        }

        /// <summary>
        /// Wraps an action as a function returning null and uses the consuming path, so the
        /// action's failures are logged and swallowed and the result is discarded.
        /// </summary>
        private void InvokeIpcServer(Action<IWDWinClientIPCService> serverOperation)
        {
            InvokeIpcServer<object>((ipc) =>
            {
                serverOperation(ipc);
                return null;
            }, new object());
        }

        /// <summary>
        /// Tries the shared client first when it is open; if that call throws, or the client is not
        /// open, a new client is created and the operation runs once more. A failing first attempt
        /// therefore means the operation can reach the server twice.
        /// </summary>
        private static T InvokeIpcServer<T>(Func<IWDWinClientIPCService, T> serverOperation, bool consumeExceptionAndReturnDefault, T defaultResult)
        {
            if (IPCServiceClientFactory.IsIPCOpen(ipcClient))
            {
                try
                {
                    return serverOperation(ipcClient);
                }
                catch (Exception e)
                {
                    LOG.Error("Error occurred while calling ipc service from IPC client", e);
                    // Dropping the failed client means later calls skip it even if the retry below
                    // also fails.
                    ipcClient = null;
                }
            }

            try
            {
                // Replaces the shared client for all instances, so every later call reuses it
                // while it stays open.
                ipcClient = IPCServiceClientFactory.Instantiate<IWDWinClientIPCService>(out MountPoint);
                return serverOperation(ipcClient);
            }
            catch (Exception e)
            {
                // Exceptions from Instantiate and from the retried operation are handled alike:
                // logged and replaced by the default, or rethrown.
                if (consumeExceptionAndReturnDefault)
                {
                    LOG.Error("Error occurred while calling ipc service after instantiating new IPC client ", e);
                    return defaultResult;
                }
                throw;
            }
        }

        /// <summary>
        /// The reporter is created before the caches because both cache loaders report through
        /// metricsReporterInstance; GetMetricsReporter then reads both caches, so they must exist
        /// before it runs.
        /// </summary>
        private static void InitializeMetricsReporter()
        {
            InitializeMetricsReporterInstance();

            cachedUserInfo = new CachedEntity<UserInfo>(USER_INFO_TTL, _ => GetUserInfoInstrumented());

            cachedIsDev = new CachedEntity<bool>(IS_DEV_TTL, _ => GetIsDevInstrumented());

            // initialize the rest
            GetMetricsReporter();
        }

        /// <summary>
        /// IPC failures propagate out of this loader, so reading cachedIsDev.Value can throw into
        /// ReinitializeMetricsReporterIfIsDevChanged.
        /// </summary>
        private static bool GetIsDevInstrumented()
        {
            return metricsReporterInstance.CreateReport("IPC.GetIsDev").Instrument(
                local: () => InvokeIpcServer((ipc) => ipc.GetIsDev()));
        }

        /// <summary>
        /// A null result is turned into an exception so that it is recorded as a failed report and
        /// counted as a failed lookup by PopulateUserInfoInMetricsReporter.
        /// </summary>
        private static UserInfo GetUserInfoInstrumented()
        {
            return metricsReporterInstance.CreateReport("IPC.GetUserInfo").Instrument<UserInfo>(local: () =>
            {
                UserInfo userInfo = InvokeIpcServer((ipc) =>
                {
                    return ipc.GetUserInfo();
                });

                if (userInfo == null)
                {
                    throw new Exception("Retrieved user info is null");
                }

                return userInfo;
            });
        }

        /// <summary>
        /// Refreshes the developer flag and the user info on every call; if either step throws, the
        /// timers are disposed and a new reporter is built with the last known isDev. The returned
        /// object may therefore differ from the one returned by the previous call.
        /// </summary>
        private static IMetricsReporter GetMetricsReporter()
        {
            try
            {
                metricsReporterInstance.CreateReport("WorkDriveContextMenu.GetMetricsReporter").Instrument(local: () =>
                {
                    ReinitializeMetricsReporterIfIsDevChanged();

                    PopulateUserInfoInMetricsReporter();
                });
            }
            catch (Exception e)
            {
                LOG.Error($"Error occurred while preparing metrics reporter", e);

                DisposeExistingMetricsTimer();
                InitializeMetricsReporterInstance(isDev);
            }

            return metricsReporterInstance;
        }

        /// <summary>
        /// Rebuilds only on a change: if isDev is false and the cache now yields true, the reporter
        /// is rebuilt with true and isDev becomes true, so the next call with true does nothing. If
        /// reading the cache throws, isDev keeps its old value.
        /// </summary>
        private static void ReinitializeMetricsReporterIfIsDevChanged()
        {
            var latestIsDev = cachedIsDev.Value;
            if (latestIsDev != isDev)
            {
                LOG.Info("Reinitializing Metrics Reporter as isDev updated to : " + latestIsDev);
                InitializeMetricsReporterInstance(latestIsDev);
            }
            isDev = latestIsDev;
        }

        /// <summary>
        /// The order matters: the old timers are stopped, the old reporter flushes what it has
        /// collected, and only then is it replaced, so metrics gathered before the switch are
        /// reported.
        /// </summary>
        private static void InitializeMetricsReporterInstance(bool localIsDev = false)
        {
            // If we already have MetricsTimer then dispose it
            DisposeExistingMetricsTimer();

            // Flush all the metrics before reinitializing the timers.
            FlushMetricsBeforeReinitilization();

            // The factory passes back a delegate through the out parameter, which is used to
            // obtain the timers belonging to the new reporter.
            metricsReporterInstance = MetricsHelper.CreateMetricsReporter(
                Constants.WIN_METRICS_SERVICE_NAME,
                Constants.VERSION.ToString(),
                WinClientConstants.OS_VERSION,
                WinClientConstants.SYSTEM_TYPE,
                WinClientConstants.DOT_NET_VERSION.ToString(),
                METRICS_REPORTING_PERIOD,
                localIsDev,
                out Func<IList<Timer>> getMetricsTimers);

            // Kept so that the next reinitialization can dispose these timers.
            metricsTimers = getMetricsTimers();
        }

        private static void FlushMetricsBeforeReinitilization()
        {
            // On the very first initialization there is no reporter yet, so nothing is flushed.
            metricsReporterInstance?.Report();
        }

        /// <summary>
        /// Each timer is disposed through Functions.RunSafely, and the list is set to null
        /// afterwards, so a second call finds nothing to dispose and returns at once.
        /// </summary>
        private static void DisposeExistingMetricsTimer()
        {
            try
            {
                if (metricsTimers == null)
                {
                    return;
                }
                foreach (Timer metricTimer in metricsTimers)
                {
                    Functions.RunSafely(() => metricTimer.Dispose());
                }

                // Set it to null as this is now an old reference.
                metricsTimers = null;
            }
            catch (Exception e)
            {
                LOG.Error("An error occurred while trying to dispose existing metrics timer", e);
            }
        }

        /// <summary>
        /// When the lookup throws or returns null, the user info is removed from the reporter, so
        /// metrics carry no user details until a later lookup succeeds.
        /// </summary>
        private static void PopulateUserInfoInMetricsReporter()
        {
            UserInfo userInfo = null;
            try
            {
                userInfo = cachedUserInfo.Value;
            }
            catch (Exception e)
            {
                LOG.Error("Error occurred while getting user info", e);
            }

            if (userInfo != null)
            {
                MetricsHelper.UpdateMetricsReporter(userInfo, metricsReporterInstance);
            }
            else
            {
                MetricsHelper.RemoveUserInfoFromMetricsReporter(metricsReporterInstance);
            }
        }
    }
}
