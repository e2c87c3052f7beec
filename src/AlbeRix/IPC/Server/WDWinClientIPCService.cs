using System;
using System.Diagnostics;
using AlbeRix.Logs;
using AlbeRix.Search;
using DordeLix.IPC;
using IxbeRex.IPC;
using IxbeRex.IPC.Client;
using IxbeRex.IPC.Service.MyBackup;
using IxbeRex.Settings;
using IxbeRex.Util;
using RenvaLia.Cache;
using RenvaLia.FeatureManager;
using RenvaLia.IPC;
using RenvaLia.Sync;

namespace AlbeRix.IPC.Server
{
    /// <summary>
    /// The drive's IPC service on Windows: the operations of <see cref="IWDIPCService"/> go to the drive's
    /// <see cref="IPCServiceHelper"/> and to the parts handed in. What only the drive client can do (its windows, exit,
    /// restart) is handed in through the providers: <see cref="IWDIPCService.Providers"/> and the four below.
    /// </summary>
    public class WDWinClientIPCService : WDIPCService, IWDWinClientIPCService
    {
        public Action OpenBackupAppProvider { protected get; set; }
        public Action OpenDriveInExplorerProvider { protected get; set; }
        public Action ShowAboutWindowProvider { protected get; set; }
        public Action ShowLandingWindowProvider { protected get; set; }

        /// <param name="toggleSyncFavorites">the tray's toggles (this one and <paramref name="toggleOfflineMode"/>) switch
        /// and return the state they switched to</param>
        /// <param name="logsUploadOrchestrator">shows the client's window that uploads the logs</param>
        /// <param name="searchController">shows or hides the client's search window</param>
        /// <param name="metadataManager">not read by the operations served here, nor are <paramref name="featureManager"/>,
        /// <paramref name="journalReader"/>, <paramref name="journal"/> and <paramref name="longPathSupported"/></param>
        public WDWinClientIPCService(
            string mountPoint,
            IIPCOperationInvoker<IBackupWinClientIPCService> backupOperationInvoker,
            IMetadataManager metadataManager,
            Func<bool> toggleSyncFavorites,
            Func<bool> isSyncFavoritesEnabled,
            Func<bool> toggleOfflineMode,
            Func<bool> isOfflineModeEnabled,
            Optional<ILogsUploadOrchestratorWithView> logsUploadOrchestrator,
            Optional<ISearchController> searchController,
            IFeatureManager featureManager,
            IJournalReader journalReader,
            IJournal journal,
            IPCServiceHelper helper,
            bool? longPathSupported,
            IServiceProviderExecutor providerExecutor) : base(providerExecutor)
        {
            OpenBackupAppProvider = () => backupOperationInvoker.InvokeIpcServer(ipc => ipc.OpenBackupUI());
            OpenDriveInExplorerProvider = () =>
            {
                using (Process.Start(mountPoint))
                {
                }
            };
            ToggleSyncFavoritesProvider = toggleSyncFavorites;
            GetSyncFavoritesStatusProvider = isSyncFavoritesEnabled;
            ToggleOfflineModeProvider = toggleOfflineMode;
            GetOfflineModeProvider = isOfflineModeEnabled;
            TogglePreviewModeProvider = () => AppSettings.EnablePreview = !AppSettings.EnablePreview;
            ShowReportAnIssueWindowProvider = () => logsUploadOrchestrator.IfPresent(orchestrator => orchestrator.ShowUploadWindow());
            InitiateSearchProvider = () => searchController.IfPresent(controller => controller.ToggleWindow());

            DeregisterProvider = helper.Deregister;
            OpenUserGuideProvider = helper.OpenUserGuideInWebBrowser;
            UserInfoProvider = helper.GetUserInfo;
            UnavailableReasonsProvider = helper.GetUnavailableReasons;
            OpenInDefaultWebBrowserProvider = helper.OpenInDefaultWebBrowser;
            ContextMenuOptionsProvider = helper.GetContextMenuOptions;
            OpenMyDocumentsInDefaultWebBrowserProvider = helper.OpenMyDocumentsInDefaultWebBrowser;
            ShareResourceInDefaultWebBrowserProvider = helper.ShareResourceInDefaultWebBrowser;
            CreateFavoriteProvider = helper.CreateFavorite;
            DeleteFavoriteProvider = helper.DeleteFavorite;
            LockProvider = helper.Lock;
            UnlockProvider = helper.Unlock;
            ResourceStatusProvider = helper.GetResourceStatus;
            CopyResourceWebLinkProvider = helper.CopyResourceWebLink;
            InvalidateAccessTokenProvider = helper.InvalidateAccessToken;
            InvalidateAuthenticationTokensProvider = helper.InvalidateAuthenticationTokens;
            GetFileContentModifiedTimeProvider = helper.GetFileContentModifiedTimeProvider;
            GetIsDevProvider = helper.GetIsDev;
            GetMountPointProvider = helper.GetMountPoint;
        }

        public void OpenBackupApp()
        {
            ProviderExecutor.ExecuteProvider("OpenBackupApp", OpenBackupAppProvider);
        }

        public void OpenDriveInExplorer()
        {
            ProviderExecutor.ExecuteProvider("OpenDriveInExplorer", OpenDriveInExplorerProvider);
        }

        public void ShowAboutWindow()
        {
            ProviderExecutor.ExecuteProvider("ShowAboutWindow", ShowAboutWindowProvider);
        }

        public void ShowLandingWindow()
        {
            ProviderExecutor.ExecuteProvider("ShowLandingWindow", ShowLandingWindowProvider);
        }
    }
}
