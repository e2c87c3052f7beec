/*
 * Keeps the tray icon's tooltip, left-click action and visible context-menu items in step with
 * drive availability and the backup feature flag. The constructor builds each menu item once and
 * records which items form the online and offline views. It wires click handlers according to the
 * landing-page feature flag, then applies the current availability so the icon starts in a
 * matching state. After that, SetUIItems and the two backup event handlers only choose which of
 * those existing items IWindowsSystemNotification shows; no item is created after construction.
 */
using AlbeRix.Util;
using IxbeRex.Assets;
using IxbeRex.Util;
using System;
using RenvaLia.StatusMonitor;
using RenvaLia.Util;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Windows.Forms;
using RenvaLia;
using RenvaLia.WorkDocs;
using RenvaLia.FeatureManager;
using IxbeRex;
using AlbeRix.WorkDocs;
using RenvaLia.FeatureManager.FeatureFetcher;
using RenvaLia.Native;
using IDriveIPCService = DordeLix.IPC.IWDWinClientIPCService;

namespace AlbeRix.View.SystemTray
{
    /// <summary>
    /// Updates the System Tray UI according to the network/credentials status.
    /// </summary>
    public class WindowsTrayManager : SystemIconNotificationObserver<IWindowsSystemNotification>, IDisposable
    {
        /// <summary>
        /// Kept as a field so GetContextMenuItemSet can drop it when backup is off; it starts
        /// hidden until the first visibility update.
        /// </summary>
        private readonly ToolStripItem openBackup;
        /// <summary>
        /// all items that are placed in the menu
        /// </summary>
        private readonly List<ToolStripItem> allItems;
        /// <summary>
        /// these items will be displayed when online (ONLINE icon shown)
        /// </summary>
        private readonly ISet<ToolStripItem> onlineMenuItems;
        /// <summary>
        /// these items will be displayed when offline (red error icon or grayed out)
        /// </summary>
        private readonly ISet<ToolStripItem> offlineMenuItems;
        private readonly IFeatureManager featureManager;
        /// <summary>
        /// When false, the backup item is removed from the online set for good and BackupAndSync
        /// events are never subscribed.
        /// </summary>
        private readonly bool enableBackup;

        private readonly EventHandler onlineLeftClickEventHandler;
        private readonly EventHandler offlineLeftClickEventHandler;
        /// <summary>
        /// Assigned only when the landing page is on, where it also drives the search item and both
        /// left clicks; otherwise it stays null.
        /// </summary>
        private readonly EventHandler rightClickEventHandler;

        /// <summary>
        /// The two toggle items passed in join allItems, so Dispose disposes them too.
        /// </summary>
        public WindowsTrayManager(IWindowsSystemNotification winSystemNotification,
            IAvailabilityTracker availabilityTracker,
            ITaskExecutor taskExecutor,
            IDriveIPCService service,
            ToolStripMenuItem syncFavoritesToggleMenuItem,
            ToolStripMenuItem offlineModeToggleMenuItem,
            bool enableBackup,
            IFeatureManager featureManager) :
            base(winSystemNotification, availabilityTracker, new ActionExecutor(taskExecutor.Submit))
        {
            this.enableBackup = enableBackup;
            this.featureManager = featureManager;
            
            // Three distinct instances so each separator can be placed and shown or hidden on its
            // own.
            ToolStripSeparator[] separatorToolStripMenuItems = {new ToolStripSeparator(), new ToolStripSeparator(), new ToolStripSeparator()};

            ToolStripMenuItem openDriveMenuItem = new ToolStripMenuItemExt(StringResources.SysTray_Menu_OpenDrive, (object c, EventArgs d) => service.OpenDriveInExplorer());
            ToolStripMenuItem openWebMenuItem = new ToolStripMenuItemExt(StringResources.SysTray_Menu_OpenDriveInWeb, (object c, EventArgs d) => service.OpenMyDocumentsInDefaultWebBrowser());
            openBackup = new ToolStripMenuItemExt(StringResources.OpenBackupApp, (object c, EventArgs d) => service.OpenBackupApp()) {Visible = false};
            ToolStripMenuItem aboutMenuItem = new ToolStripMenuItemExt(StringResources.SysTray_Menu_About, (object c, EventArgs d) => service.ShowAboutWindow());
            ToolStripMenuItem relinkDriveMenuItem = new ToolStripMenuItemExt(StringResources.SysTray_Menu_Change_WorkDocs_Site, (object c, EventArgs d) => service.DeregisterAndExitApp());
            ToolStripMenuItem exitMenuItem = new ToolStripMenuItemExt(StringResources.SysTray_Menu_Exit, (object c, EventArgs d) => service.ExitApp());
            ToolStripMenuItem searchMenuItem;
        
            // Unless the improved landing page is disabled, one landing-window handler serves
            // search, right click and both left clicks, so the icon acts the same online and
            // offline.
            if (!featureManager.IsFeatureEnabled(FeatureName.DisableImprovedUIUXLandingPage))
            {
                rightClickEventHandler = (object c, EventArgs d) => service.ShowLandingWindow();
                searchMenuItem = new ToolStripMenuItemExt(StringResources.SysTray_Menu_Search, rightClickEventHandler);

                onlineLeftClickEventHandler = rightClickEventHandler;
                offlineLeftClickEventHandler = rightClickEventHandler;
            }
            else
            {
                searchMenuItem = new ToolStripMenuItemExt(StringResources.SysTray_Menu_Search,
                        (object c, EventArgs d) => service.InitiateSearch());

                onlineLeftClickEventHandler = (object c, EventArgs d) => service.InitiateSearch();
                // In the legacy mode an offline left click does nothing, while an online one
                // starts a search.
                offlineLeftClickEventHandler = (object c, EventArgs d) => {return;};
            }

            // Its three children are not in allItems, so menu visibility updates never reach them.
            ToolStripMenuItemExt helpMenuItem = new ToolStripMenuItemExt(StringResources.SysTray_Menu_Help, null);
            ToolStripMenuItem userGuideMenuItem = new ToolStripMenuItemExt(StringResources.SysTray_Menu_Help_User_Guide, (object c, EventArgs d) => service.OpenUserGuideInDefaultWebBrowser());
            ToolStripMenuItem uploadLogMenuItem = new ToolStripMenuItemExt(StringResources.SysTray_Menu_UploadLogs, (object c, EventArgs d) => service.InitiateLogUpload());
            ToolStripMenuItem openRecoveryFolderMenuItem = new ToolStripMenuItemExt(StringResources.SysTray_Menu_OpenRecoveredFiles, (object c, EventArgs d) => service.OpenRecoveredFiles());
            
            helpMenuItem.DropDownItems.Add(uploadLogMenuItem);
            helpMenuItem.DropDownItems.Add(openRecoveryFolderMenuItem);
            helpMenuItem.DropDownItems.Add(userGuideMenuItem);
            
            // Sets the menu order in the legacy context menu and is the list Dispose walks.
            allItems = new List<ToolStripItem>()
            {
                aboutMenuItem,
                searchMenuItem,
                openDriveMenuItem,
                openWebMenuItem,
                separatorToolStripMenuItems[0],
                syncFavoritesToggleMenuItem,
                offlineModeToggleMenuItem,
                separatorToolStripMenuItems[1],
                helpMenuItem,
                separatorToolStripMenuItems[2],
                relinkDriveMenuItem,
                openBackup,
                exitMenuItem
            };

            onlineMenuItems = new HashSet<ToolStripItem>()
            {
                aboutMenuItem,
                searchMenuItem,
                openDriveMenuItem,
                openWebMenuItem,
                separatorToolStripMenuItems[0],
                syncFavoritesToggleMenuItem,
                offlineModeToggleMenuItem,
                separatorToolStripMenuItems[1],
                helpMenuItem,
                separatorToolStripMenuItems[2],
                relinkDriveMenuItem,
                openBackup,
                exitMenuItem
            };
            
            // Drops search, web, sync favorites, relink and backup; the three separators stay.
            offlineMenuItems = new HashSet<ToolStripItem>()
            {
                aboutMenuItem,
                openDriveMenuItem,
                separatorToolStripMenuItems[0],
                offlineModeToggleMenuItem,
                separatorToolStripMenuItems[1],
                helpMenuItem, 
                separatorToolStripMenuItems[2],
                exitMenuItem
            };

            // Without enableBackup the backup item leaves the online set here, so
            // GetContextMenuItemSet cannot show it even if the BackupAndSync flag is on.
            if (enableBackup)
            {
                featureManager.SubscribeEvents(FeatureName.BackupAndSync, OnEnableBackupEvent, OnDisableBackupEvent);
            }
            else
            {
                onlineMenuItems.Remove(openBackup);
            }
            this.availabilityTracker.StatusChanged += OnNetworkStatusChange;

            // Landing-page mode sends both mouse buttons to the landing window and installs no
            // context menu; legacy mode installs allItems as the menu.
            if (!featureManager.IsFeatureEnabled(FeatureName.DisableImprovedUIUXLandingPage))
            {
                winSystemNotification.SetClickEventHandler(rightClickEventHandler);
            }
            else
            {
                winSystemNotification.SetContextMenu(allItems);
            }
            // Applies the current availability once so text, menu and left click match the state
            // at startup rather than waiting for the first change.
            OnNetworkStatusChange(this.availabilityTracker, this.availabilityTracker.GetUnavailableReasons());
        }

        /// <summary>
        /// Only Online and Offline are handled; any other status, such as Error, is logged and
        /// leaves text, menu and click handler unchanged. Offline text is derived from the reasons,
        /// while online text is fixed.
        /// </summary>
        protected override void SetUIItems(IImmutableSet<UnavailableReason> reasons, DriveIconStatus driveIconStatus)
        {
            EventHandler leftClickOnClickHandler = null;
            Optional<String> iconText = Optional.Empty<String>();
            switch (driveIconStatus)
            {
                case DriveIconStatus.Online:
                    leftClickOnClickHandler = onlineLeftClickEventHandler;
                    iconText = Optional.of<String>(StringResources.SysTray_Status_Online);
                    break;
                case DriveIconStatus.Offline:
                    leftClickOnClickHandler = offlineLeftClickEventHandler;
                    iconText = SystemNotificationHelper.TranslateReasonToUserFriendlyString(reasons);
                    break;
                default:
                    LOG.Error($"SetUIItems called with unsupported DriveIconStatus {driveIconStatus}, action ignored.");
                    return;
            }

            systemNotification.SetText(iconText);

            // The backup flag is re-read on each call; it has no effect when enableBackup was
            // false, because the online set already lacks the backup item.
            systemNotification.UpdateVisibleItemsInContextMenu(GetContextMenuItemSet(reasons, IsBackupEnabledInFeatureManager()));

            systemNotification.SetLeftClickEventHandler(leftClickOnClickHandler);
        }

        /// <summary>
        /// Queued on the action executor; reasons are re-read when it runs and the flag is forced
        /// to true instead of queried, which shows the backup item if no unavailable reason is
        /// present.
        /// </summary>
        public void OnEnableBackupEvent(object source, EventArgs e)
        {
            actionExecutor.Invoke(() =>
            {
                systemNotification.UpdateVisibleItemsInContextMenu(GetContextMenuItemSet(availabilityTracker.GetUnavailableReasons(), true));
            });
        }

        /// <summary>
        /// Counterpart of OnEnableBackupEvent with the flag forced to false, which hides the backup
        /// item.
        /// </summary>
        public void OnDisableBackupEvent(object source, EventArgs e)
        {
            actionExecutor.Invoke(() =>
            {
                systemNotification.UpdateVisibleItemsInContextMenu(GetContextMenuItemSet(availabilityTracker.GetUnavailableReasons(), false));
            });
        }

        private bool IsBackupEnabledInFeatureManager()
        {
            return featureManager.IsFeatureEnabled(FeatureName.BackupAndSync);
        }

        /// <summary>
        /// Any unavailable reason picks the offline set, which lacks the backup item, so the flag
        /// only matters online. Example: no reasons and featureEnabled false returns a new copy of
        /// the online set minus openBackup; the stored sets are never changed here.
        /// </summary>
        private ISet<ToolStripItem> GetContextMenuItemSet(IImmutableSet<UnavailableReason> reasons, bool featureEnabled)
        {
            if (reasons.Count > 0)
            {
                return offlineMenuItems;
            }
            if (featureEnabled)
            {
                return onlineMenuItems;
            }

            //if the feature is disabled, remove Backup menu item
            HashSet<ToolStripItem> set = new HashSet<ToolStripItem>(onlineMenuItems);
            set.Remove(openBackup);
            return set;
        }

        /// <summary>
        /// Disposes each top-level item, including the caller's toggle items, then stops listening
        /// for availability changes.
        /// </summary>
        public void Dispose()
        {
            foreach (ToolStripItem item in allItems)
            {
                item.Dispose();
            }
            availabilityTracker.StatusChanged -= OnNetworkStatusChange;
        }
    }
}
