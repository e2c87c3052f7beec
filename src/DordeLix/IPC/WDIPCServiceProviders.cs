/*
 * Holds the pluggable delegates that the IPC service invokes, one per operation. Each property has
 * a public setter and a protected getter. Outside code can install or replace a behavior, but only
 * derived classes, such as the service that forwards calls to its executor, can read the delegate
 * back. No defaults are assigned, so every property starts as null until something sets it.
 */
using System;
using IxbeRex.IPC;
using IxbeRex.User;

namespace DordeLix.IPC
{
    public abstract class WDIPCServiceProviders : IWDIPCServiceProviders
    {
        /// <summary>
        /// Plain Action delegates back operations that neither take an argument nor return a value;
        /// the service forwards them without isCritical.
        /// </summary>
        public Action ExitAppProvider { protected get; set; }
        public Action DeregisterProvider { protected get; set; }
        public Action RestartAndCleanCacheProvider { protected get; set; }
        public Action OpenRecoveredFilesProvider { protected get; set; }
        public Action OpenUserGuideProvider { protected get; set; }
        public Action ShowReportAnIssueWindowProvider { protected get; set; }

        /// <summary>
        /// Func delegates supply the value that a service method returns; for example, the string
        /// from UnavailableReasonsProvider becomes the result of GetUnavailableReasons.
        /// </summary>
        public Func<UserInfo> UserInfoProvider { protected get; set; }
        public Func<string> UnavailableReasonsProvider { protected get; set; }
        public Func<string, bool> OpenInDefaultWebBrowserProvider { protected get; set; }
        public Func<string, ContextMenuOption> ContextMenuOptionsProvider { protected get; set; }
        public Func<bool> ToggleSyncFavoritesProvider { protected get; set; }
        public Func<bool> GetSyncFavoritesStatusProvider { protected get; set; }
        public Func<bool> ToggleOfflineModeProvider { protected get; set; }
        public Func<bool> TogglePreviewModeProvider { protected get; set; }
        public Func<bool> GetOfflineModeProvider { protected get; set; }
        public Func<bool> OpenMyDocumentsInDefaultWebBrowserProvider { protected get; set; }
        public Func<string, bool> ShareResourceInDefaultWebBrowserProvider { protected get; set; }
        public Func<string, bool> CreateFavoriteProvider { protected get; set; }
        public Func<string, bool> DeleteFavoriteProvider { protected get; set; }
        /// <summary>
        /// Lock and Unlock take the resource path but return nothing, unlike the favorite
        /// providers, which report a bool.
        /// </summary>
        public Action<string> LockProvider { protected get; set; }
        public Action<string> UnlockProvider { protected get; set; }
        public Func<string, ResourceStatus> ResourceStatusProvider { protected get; set; }
        public Func<string, bool> CopyResourceWebLinkProvider { protected get; set; }
        public Action InitiateSearchProvider { protected get; set; }
        public Action InvalidateAccessTokenProvider { protected get; set; }
        public Action InvalidateAuthenticationTokensProvider { protected get; set; }
        public Func<string, DateTime?> GetFileContentModifiedTimeProvider { protected get; set; }
        public Func<bool> GetIsDevProvider { protected get; set; }
        public Func<string> GetMountPointProvider { protected get; set; }
    }
}
