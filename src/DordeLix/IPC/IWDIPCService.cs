using System;
using System.ServiceModel;

using IxbeRex.IPC.Service.Base;
using IxbeRex.IPC;
using IxbeRex.User;

namespace DordeLix.IPC
{
    /// <summary>
    /// The contract Namespace and Name identify this service on the wire, and WCF builds each
    /// operation's action from them and the method name. The host and every client must be built
    /// from the same values. Renaming either one, or renaming an operation method, breaks calls
    /// between processes built from different copies of this interface. Only methods marked
    /// OperationContract can be called across the channel. None of them is IsOneWay, so even void
    /// operations wait for a reply, and a caller of ExitApp or DeregisterAndExitApp can see the
    /// channel fault if the process ends first. Lock and Unlock are the only operations that
    /// declare a fault type. A LockingException from them can reach the caller as a typed fault,
    /// while other exceptions arrive as a general fault.
    /// </summary>
    [ServiceContract(Namespace = "JaldaTec.IPC.InterProcessCommunication", Name = "Amazon WorkDocs Drive Communication Service")]
    public interface IWDIPCService : IBaseIPCService
    {
        /// <summary>
        /// This has no OperationContract, so it is not part of the wire contract and is used only
        /// inside the hosting process. Its members are write-only delegates whose names follow the
        /// operations here: for example, OpenInDefaultWebBrowserProvider for
        /// OpenInDefaultWebBrowser and ToggleOfflineModeProvider for SwitchOfflineModeStatus.
        /// Because the property is get-only, the provider set cannot be replaced, and nothing
        /// outside the host can read back which delegate is installed.
        /// </summary>
        IWDIPCServiceProviders Providers { get; }

        #region Shell Extension Operations

        /// <summary>
        ///     Returns user info object.
        /// </summary>
        /// <returns>User info.</returns>
        [OperationContract]
        UserInfo GetUserInfo();

        /// <summary>
        ///     Exit the Shell Extension.
        /// </summary>
        [OperationContract]
        void ExitApp();

        /// <summary>
        ///     Sign the user out of Drive and exit the Shell Extension.
        /// </summary>
        [OperationContract]
        void DeregisterAndExitApp();

        /// <summary>
        ///     Restart the Shell Extension and remove the user's caches.
        /// </summary>
        [OperationContract]
        void RestartAndCleanCache();

        /// <summary>
        ///     Initiate a log upload.
        /// </summary>
        [OperationContract]
        void InitiateLogUpload();

        /// <summary>
        ///     Returns unavailable reasons as string.
        /// </summary>
        /// <returns>String representation of <code>IImmutableSet</code> of reasons.</returns>
        [OperationContract]
        string GetUnavailableReasons();

        /// <summary>
        ///     Open recovered files.
        /// </summary>
        [OperationContract]
        void OpenRecoveredFiles();

        /// <summary>
        ///     Open a given resource in the default browser.
        /// </summary>
        /// <param name="resourcePath">Resource path.</param>
        /// <returns>Returns attempt success.</returns>
        [OperationContract]
        bool OpenInDefaultWebBrowser(string resourcePath);

        /// <summary>
        ///     Copy a given resource link in 'Drive' workspace to clipboard.
        /// </summary>
        /// <param name="resourcePath">The resource's absolute path.</param>
        /// <returns>Result.</returns>
        [OperationContract]
        bool CopyResourceWebLink(string resourcePath);

        /// <summary>
        ///     Returns available context menu options for a given resource.
        /// </summary>
        /// <param name="resourcePath">The resource's absolute path.</param>
        /// <returns>Context menu options.</returns>
        [OperationContract]
        ContextMenuOption GetContextMenuOptions(string resourcePath);

        /// <summary>
        ///     Open drive user guide link.
        /// </summary>
        [OperationContract]
        void OpenUserGuideInDefaultWebBrowser();

        /// <summary>
        ///     Switch the sync favorites status.
        /// </summary>
        /// <returns>True if sync favorites is enabled, false otherwise.</returns>
        [OperationContract]
        bool SwitchSyncFavoritesStatus();

        /// <summary>
        ///     Get the status of sync favorites.
        /// </summary>
        /// <returns>True if sync favorites is enabled, false otherwise.</returns>
        [OperationContract]
        bool GetSyncFavoritesStatus();

        /// <summary>
        ///     Switch the offline mode.
        /// </summary>
        /// <returns>True if offline mode is enabled, false otherwise.</returns>
        [OperationContract]
        bool SwitchOfflineModeStatus();

        /// <summary>
        ///     Switch the preview mode.
        /// </summary>
        /// <returns>True if preview mode is enabled, false otherwise.</returns>
        [OperationContract]
        bool SwitchPreviewModeStatus();

        /// <summary>
        ///     Gets the status of Offline Mode.
        /// </summary>
        /// <returns>True if offline mode is enabled, false otherwise.</returns>
        [OperationContract]
        bool GetOfflineModeStatus();

        /// <summary>
        ///     Open my documents in default browser.
        /// </summary>
        /// <returns>True if invoked succeed, false otherwise.</returns>
        [OperationContract]
        bool OpenMyDocumentsInDefaultWebBrowser();

        /// <summary>
        ///     Share a given resource in the default browser.
        /// </summary>
        /// <param name="resourcePath">Resource path.</param>
        /// <returns>True if invoked succeed, false otherwise.</returns>
        [OperationContract]
        bool ShareResourceInDefaultWebBrowser(string resourcePath);

        /// <summary>
        ///     Favorite a given resource.
        /// </summary>
        /// <param name="resourcePath">Resource path to favorite.</param>
        /// <returns>True if favorited operation succeed, false otherwise.</returns>
        [OperationContract]
        bool CreateFavorite(string resourcePath);

        /// <summary>
        ///     Delete a given favorite.
        /// </summary>
        /// <param name="resourcePath">Resource path to unfavorite.</param>
        /// <returns>True if unfavorited operation succeed, false otherwise.</returns>
        [OperationContract]
        bool DeleteFavorite(string resourcePath);

        /// <summary>
        ///     Lock the given resource.
        /// </summary>
        /// <param name="resourcePath">Resource path.</param>
        /// <exception cref="LockingException">Throws when locking resource is failed.</exception>
        [OperationContract]
        [FaultContract(typeof(LockingException))]
        void Lock(string resourcePath);

        /// <summary>
        ///     Unlock the given resource.
        /// </summary>
        /// <param name="resourcePath">Resource path.</param>
        /// <exception cref="LockingException">Throws when unlocking resource is failed.</exception>
        [OperationContract]
        [FaultContract(typeof(LockingException))]
        void Unlock(string resourcePath);

        /// <summary>
        ///     Gets the resource status of a given resource.
        /// </summary>
        /// <param name="resourcePath">Resource path.</param>
        /// <returns>Resource status if resource is valid drive resource, null otherwise.</returns>
        [OperationContract]
        ResourceStatus GetResourceStatus(string resourcePath);

        /// <summary>
        ///     Initiate a search dialog.
        /// </summary>
        [OperationContract]
        void InitiateSearch();

        /// <summary>
        ///     Invalidates access token so that it is refreshed before next API request.
        /// </summary>
        [OperationContract]
        void InvalidateAccessToken();

        /// <summary>
        ///     Invalidates all tokens by sending user to authentication page.
        /// </summary>
        [OperationContract]
        void InvalidateAuthenticationTokens();

        /// <summary>
        ///     Given an absolute path, gets the last modification time.
        /// </summary>
        /// <param name="resourceAbsolutePath">Local file absolute path.</param>
        /// <returns>DateTime object</returns> 
        [OperationContract]
        DateTime? GetFileContentModifiedTime(string resourceAbsolutePath);

        /// <summary>
        /// Returns true if the current environment is dev.
        /// </summary>
        /// <returns>Boolean value</returns>
        [OperationContract]
        bool GetIsDev();

        /// <summary>
        /// Gets the mount point where the drive is mounted.
        /// </summary>
        /// <returns>Mount point.</returns>
        [OperationContract]
        string GetMountPoint();

        #endregion
    }
}
