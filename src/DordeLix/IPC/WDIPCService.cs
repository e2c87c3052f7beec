/*
 * Exposes each IPC operation as a method that hands its work to a replaceable delegate. The
 * delegates are held on the inherited providers base and assigned through the Providers property.
 * Each method passes the injected executor a name string equal to its own method name, the
 * caller's path argument when there is one, and the matching delegate. It returns whatever the
 * executor returns. The executor is the only shared collaborator, so delegates must be assigned
 * before the matching calls arrive; an unassigned one is passed along as null.
 */
using IxbeRex.IPC;
using IxbeRex.IPC.Service;
using IxbeRex.IPC.Service.Base;
using IxbeRex.User;
using System;

namespace DordeLix.IPC
{
    public abstract class WDIPCService : WDIPCServiceProviders, IWDIPCService, IBaseIPCService
    {
        /// <summary>
        /// Returns this same instance typed as the providers interface, so setting a delegate
        /// through it changes what the service methods below pass to the executor.
        /// </summary>
        public IWDIPCServiceProviders Providers
        {
            get { return this; }
        }

        /// <summary>
        /// Set once by the derived class's constructor and used by every operation; each call's
        /// outcome comes from this executor.
        /// </summary>
        protected readonly IServiceProviderExecutor ProviderExecutor;

        protected WDIPCService(IServiceProviderExecutor providerExecutor)
        {
            ProviderExecutor = providerExecutor;
        }

        public void ExitApp()
        {
            ProviderExecutor.ExecuteProvider("ExitApp", ExitAppProvider);
        }

        public UserInfo GetUserInfo()
        {
            return ProviderExecutor.ExecuteProvider<UserInfo>("GetUserInfo", UserInfoProvider, isCritical: true);
        }

        /// <summary>
        /// The name says log upload, but the delegate passed is the report-an-issue window
        /// provider, so replacing that provider changes this operation.
        /// </summary>
        public void InitiateLogUpload()
        {
            ProviderExecutor.ExecuteProvider("InitiateLogUpload", ShowReportAnIssueWindowProvider);
        }

        /// <summary>
        /// Only the deregister delegate is passed; any exiting has to happen inside that delegate
        /// or the executor, because ExitAppProvider is not involved here.
        /// </summary>
        public void DeregisterAndExitApp()
        {
            ProviderExecutor.ExecuteProvider("DeregisterAndExitApp", DeregisterProvider);
        }

        public void RestartAndCleanCache()
        {
            ProviderExecutor.ExecuteProvider("RestartAndCleanCache", RestartAndCleanCacheProvider);
        }

        public string GetUnavailableReasons()
        {
            return ProviderExecutor.ExecuteProvider<string>("GetUnavailableReasons", UnavailableReasonsProvider, isCritical: true);
        }

        public void OpenRecoveredFiles()
        {
            ProviderExecutor.ExecuteProvider("OpenRecoveredFiles", OpenRecoveredFilesProvider);
        }

        public bool OpenInDefaultWebBrowser(string resourcePath)
        {
            return ProviderExecutor.ExecuteProvider("OpenInDefaultWebBrowser", resourcePath, OpenInDefaultWebBrowserProvider, isCritical: true);   
        }

        public void OpenUserGuideInDefaultWebBrowser()
        {
            ProviderExecutor.ExecuteProvider("OpenUserGuideInDefaultWebBrowser", OpenUserGuideProvider);
        }

        public ContextMenuOption GetContextMenuOptions(string resourcePath)
        {
            return ProviderExecutor.ExecuteProvider("GetContextMenuOptions", resourcePath, ContextMenuOptionsProvider, isCritical: true);   
        }

        /// <summary>
        /// Uses the toggle provider; the bool returned is whatever that delegate yields, not a
        /// value computed here.
        /// </summary>
        public bool SwitchSyncFavoritesStatus()
        {
            return ProviderExecutor.ExecuteProvider("SwitchSyncFavoritesStatus", ToggleSyncFavoritesProvider, isCritical: true);
        }

        public bool GetSyncFavoritesStatus()
        {
            return ProviderExecutor.ExecuteProvider("GetSyncFavoritesStatus", GetSyncFavoritesStatusProvider, isCritical: true);
        }

        public bool SwitchOfflineModeStatus()
        {
            return ProviderExecutor.ExecuteProvider("SwitchOfflineModeStatus", ToggleOfflineModeProvider, isCritical: true);
        }

        public bool SwitchPreviewModeStatus()
        {
            return ProviderExecutor.ExecuteProvider("SwitchPreviewModeStatus", TogglePreviewModeProvider, isCritical: true);
        }

        public bool GetOfflineModeStatus()
        {
            return ProviderExecutor.ExecuteProvider("GetOfflineModeStatus", GetOfflineModeProvider, isCritical: true);
        }

        public bool OpenMyDocumentsInDefaultWebBrowser()
        {
            return ProviderExecutor.ExecuteProvider("OpenMyDocumentsInDefaultWebBrowser", OpenMyDocumentsInDefaultWebBrowserProvider, isCritical: true);
        }

        public bool ShareResourceInDefaultWebBrowser(string resourcePath)
        {
            return ProviderExecutor.ExecuteProvider("ShareResourceInDefaultWebBrowser", resourcePath, ShareResourceInDefaultWebBrowserProvider, isCritical: true);
        }

        public bool CreateFavorite(string resourcePath)
        {
            return ProviderExecutor.ExecuteProvider("CreateFavorite", resourcePath, CreateFavoriteProvider, isCritical: true);
        }

        public bool DeleteFavorite(string resourcePath)
        {
            return ProviderExecutor.ExecuteProvider("DeleteFavorite", resourcePath, DeleteFavoriteProvider, isCritical: true);
        }

        /// <summary>
        /// Like every void operation in this class, this omits isCritical and so takes the
        /// executor's default for that parameter.
        /// </summary>
        public void Lock(string resourcePath)
        {
            ProviderExecutor.ExecuteProvider("Lock", resourcePath, LockProvider);
        }

        public void Unlock(string resourcePath)
        {
            ProviderExecutor.ExecuteProvider("Unlock", resourcePath, UnlockProvider);
        }

        /// <summary>
        /// Unlike the other value-returning operations, which all pass isCritical: true, this one
        /// passes false.
        /// </summary>
        public ResourceStatus GetResourceStatus(string resourcePath)
        {
            return ProviderExecutor.ExecuteProvider("GetResourceStatus", resourcePath, ResourceStatusProvider, isCritical: false);
        }

        public bool CopyResourceWebLink(string resourcePath)
        {
            return ProviderExecutor.ExecuteProvider("CopyResourceWebLink", resourcePath, CopyResourceWebLinkProvider, isCritical: true);   
        }

        public void InitiateSearch()
        {
            ProviderExecutor.ExecuteProvider("InitiateSearch", InitiateSearchProvider);
        }

        public void InvalidateAccessToken()
        {
            ProviderExecutor.ExecuteProvider("InvalidateAccessToken", InvalidateAccessTokenProvider);
        }

        public void InvalidateAuthenticationTokens()
        {
            ProviderExecutor.ExecuteProvider("InvalidateAuthenticationTokens", InvalidateAuthenticationTokensProvider);
        }

        /// <summary>
        /// Takes an absolute path rather than the resource path used elsewhere, and can yield a
        /// null timestamp because the delegate returns DateTime?.
        /// </summary>
        public DateTime? GetFileContentModifiedTime(string resourceAbsolutePath)
        {
            return ProviderExecutor.ExecuteProvider("GetFileContentModifiedTime", resourceAbsolutePath,
                                                    GetFileContentModifiedTimeProvider, isCritical: true);
        }

        public bool GetIsDev()
        {
            return ProviderExecutor.ExecuteProvider("GetIsDev", GetIsDevProvider, isCritical: true);
        }
        
        public string GetMountPoint()
        {
            return ProviderExecutor.ExecuteProvider("GetMountPoint", GetMountPointProvider, isCritical: true);
        }
    }
}
