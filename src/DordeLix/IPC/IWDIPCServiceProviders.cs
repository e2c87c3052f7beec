/*
 * Declares a resource status enum and a contract made only of write-only delegate properties. An
 * implementing object is handed each operation as a callback by whoever configures it, and can
 * invoke it later, but code holding the interface cannot read the callbacks back. Most delegates
 * take a string argument and return a bool, a status, user info or a time.
 */
using System;
using IxbeRex.IPC;
using IxbeRex.User;

namespace DordeLix.IPC
{
    /// <summary>
    ///     Resource status enum.
    /// </summary>
    public enum ResourceStatus
    {
        /// <summary>
        /// Members take the implicit values 0 through 5 in declared order, so
        /// default(ResourceStatus) is SYNCING.
        /// </summary>
        SYNCING,
        LOCKED,
        PRESENT,
        FAVORITE,
        PLACE_HOLDER,
        UNKNOWN
    }

    public interface IWDIPCServiceProviders
    {
        // Shell Extension Services
        Action ExitAppProvider { set; }
        Action DeregisterProvider { set; }
        Action RestartAndCleanCacheProvider { set; }
        Action OpenRecoveredFilesProvider { set; }
        Action OpenUserGuideProvider { set; }
        Action ShowReportAnIssueWindowProvider { set; }
        Func<UserInfo> UserInfoProvider { set; }
        Func<string> UnavailableReasonsProvider { set; }
        Func<string, bool> OpenInDefaultWebBrowserProvider { set; }
        Func<string, ContextMenuOption> ContextMenuOptionsProvider { set; }
        Func<bool> ToggleSyncFavoritesProvider { set; }
        Func<bool> GetSyncFavoritesStatusProvider { set; }
        Func<bool> ToggleOfflineModeProvider { set; }
        Func<bool> TogglePreviewModeProvider { set; }
        Func<bool> GetOfflineModeProvider { set; }
        Func<bool> OpenMyDocumentsInDefaultWebBrowserProvider { set; }
        Func<string, bool> ShareResourceInDefaultWebBrowserProvider { set; }
        Func<string, bool> CreateFavoriteProvider { set; }
        Func<string, bool> DeleteFavoriteProvider { set; }
        Action<string> LockProvider { set; }
        Action<string> UnlockProvider { set; }
        Func<string, ResourceStatus> ResourceStatusProvider { set; }
        Func<string, bool> CopyResourceWebLinkProvider { set; }
        Action InitiateSearchProvider { set; }
        Action InvalidateAccessTokenProvider { set; }
        Action InvalidateAuthenticationTokensProvider { set; }
        /// <summary>
        /// The nullable return lets the provider answer with no time at all rather than a DateTime.
        /// </summary>
        Func<string, DateTime?> GetFileContentModifiedTimeProvider { set; }
        Func<bool> GetIsDevProvider { set; }
        Func<string> GetMountPointProvider { set; }
    }
}
