using System;
using System.ServiceModel;
using DordeLix.IPC;
using IxbeRex.IPC;
using IxbeRex.User;

namespace AlbeRix.IPC.Server
{
    /// <summary>
    /// The drive's IPC service as its host serves it: each operation is served only to a caller that runs as the user
    /// of the drive (<see cref="DemandClientUserIsServiceUserAttribute"/>), then goes to the service.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false)]
    public class WDWinClientSecureIPCService : IWDWinClientIPCService
    {
        private readonly IWDWinClientIPCService service;

        public WDWinClientSecureIPCService(IWDWinClientIPCService service)
        {
            this.service = service;
        }

        public IWDIPCServiceProviders Providers => service.Providers;

        [DemandClientUserIsServiceUser]
        public UserInfo GetUserInfo() => service.GetUserInfo();

        [DemandClientUserIsServiceUser]
        public void ExitApp() => service.ExitApp();

        [DemandClientUserIsServiceUser]
        public void DeregisterAndExitApp() => service.DeregisterAndExitApp();

        [DemandClientUserIsServiceUser]
        public void RestartAndCleanCache() => service.RestartAndCleanCache();

        [DemandClientUserIsServiceUser]
        public void InitiateLogUpload() => service.InitiateLogUpload();

        [DemandClientUserIsServiceUser]
        public string GetUnavailableReasons() => service.GetUnavailableReasons();

        [DemandClientUserIsServiceUser]
        public void OpenRecoveredFiles() => service.OpenRecoveredFiles();

        [DemandClientUserIsServiceUser]
        public bool OpenInDefaultWebBrowser(string resourcePath) => service.OpenInDefaultWebBrowser(resourcePath);

        [DemandClientUserIsServiceUser]
        public bool CopyResourceWebLink(string resourcePath) => service.CopyResourceWebLink(resourcePath);

        [DemandClientUserIsServiceUser]
        public ContextMenuOption GetContextMenuOptions(string resourcePath) => service.GetContextMenuOptions(resourcePath);

        [DemandClientUserIsServiceUser]
        public void OpenUserGuideInDefaultWebBrowser() => service.OpenUserGuideInDefaultWebBrowser();

        [DemandClientUserIsServiceUser]
        public bool SwitchSyncFavoritesStatus() => service.SwitchSyncFavoritesStatus();

        [DemandClientUserIsServiceUser]
        public bool GetSyncFavoritesStatus() => service.GetSyncFavoritesStatus();

        [DemandClientUserIsServiceUser]
        public bool SwitchOfflineModeStatus() => service.SwitchOfflineModeStatus();

        [DemandClientUserIsServiceUser]
        public bool SwitchPreviewModeStatus() => service.SwitchPreviewModeStatus();

        [DemandClientUserIsServiceUser]
        public bool GetOfflineModeStatus() => service.GetOfflineModeStatus();

        [DemandClientUserIsServiceUser]
        public bool OpenMyDocumentsInDefaultWebBrowser() => service.OpenMyDocumentsInDefaultWebBrowser();

        [DemandClientUserIsServiceUser]
        public bool ShareResourceInDefaultWebBrowser(string resourcePath) => service.ShareResourceInDefaultWebBrowser(resourcePath);

        [DemandClientUserIsServiceUser]
        public bool CreateFavorite(string resourcePath) => service.CreateFavorite(resourcePath);

        [DemandClientUserIsServiceUser]
        public bool DeleteFavorite(string resourcePath) => service.DeleteFavorite(resourcePath);

        [DemandClientUserIsServiceUser]
        public void Lock(string resourcePath) => service.Lock(resourcePath);

        [DemandClientUserIsServiceUser]
        public void Unlock(string resourcePath) => service.Unlock(resourcePath);

        [DemandClientUserIsServiceUser]
        public ResourceStatus GetResourceStatus(string resourcePath) => service.GetResourceStatus(resourcePath);

        [DemandClientUserIsServiceUser]
        public void InitiateSearch() => service.InitiateSearch();

        [DemandClientUserIsServiceUser]
        public void InvalidateAccessToken() => service.InvalidateAccessToken();

        [DemandClientUserIsServiceUser]
        public void InvalidateAuthenticationTokens() => service.InvalidateAuthenticationTokens();

        [DemandClientUserIsServiceUser]
        public DateTime? GetFileContentModifiedTime(string resourceAbsolutePath) => service.GetFileContentModifiedTime(resourceAbsolutePath);

        [DemandClientUserIsServiceUser]
        public bool GetIsDev() => service.GetIsDev();

        [DemandClientUserIsServiceUser]
        public string GetMountPoint() => service.GetMountPoint();

        [DemandClientUserIsServiceUser]
        public void OpenBackupApp() => service.OpenBackupApp();

        [DemandClientUserIsServiceUser]
        public void OpenDriveInExplorer() => service.OpenDriveInExplorer();

        [DemandClientUserIsServiceUser]
        public void ShowAboutWindow() => service.ShowAboutWindow();

        [DemandClientUserIsServiceUser]
        public void ShowLandingWindow() => service.ShowLandingWindow();
    }
}
