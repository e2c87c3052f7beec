/*
 * Backs the requests of an IPC service. Most requests are path-based: IsOurResource first maps an
 * absolute path under the mount point to a drive-relative path, and the method then looks up
 * cached ResourceMetadata and acts through the injected managers. Those actions include building
 * web URLs for the browser-opener or clipboard delegates, computing context-menu flag masks and
 * status values, toggling favorites and locks, and setting availability through the manual switch.
 * Account-level operations round it out: journal recovery before a settings reset, deregistration
 * by restart, token invalidation, and a modified-time lookup that fetches the parent folder on a
 * cache miss. All fields are readonly, and any changing state lives in the injected collaborators.
 */
using RenvaLia.Cache;
using RenvaLia.Logs;
using RenvaLia.Native;
using RenvaLia.Reference;
using RenvaLia.Restart;
using RenvaLia.Sync;
using RenvaLia.Util;
using DordeLix.IPC;
using IxbeRex;
using IxbeRex.IPC;
using IxbeRex.Settings;
using IxbeRex.Util;
using Amazon.WorkDocs.Model;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using IxbeRex.Assets;
using IxbeRex.User;
using IxbeRex.Metrics;
using IxbeRex.Native;
using System.IO;
using RenvaLia.Cache.Model;
using RenvaLia.FeatureManager;
using FeatureFetcher = RenvaLia.FeatureManager.FeatureFetcher;

namespace RenvaLia.IPC
{
    public class IPCServiceHelper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(IPCServiceHelper));
        /// <summary>
        /// This is the absolute path prefix of the mounted drive. IsOurResource and the
        /// modified-time lookup cut it off to get paths relative to the drive root.
        /// </summary>
        private readonly string mountPoint;
        private readonly bool isDev;
        private readonly bool enableShareInBrowser;
        private readonly UserInfo userInfo;
        private readonly IMetadataManager metadataManager;
        private readonly IFetchFolderManager fetchFolderManager;
        private readonly IJournalChangeReferenceManager journalChangeRefManager;
        private readonly IFavoriteDataManager favoriteDataManager;
        private readonly IFavoriteResourceRefresher favoriteResourceRefresher;
        private readonly LockManager lockManager;
        /// <summary>
        /// Whether this has a value is the only thing that decides if the root menu offers
        /// REPORT_ISSUE.
        /// </summary>
        private readonly Optional<ILogsUploadOrchestrator> logsOrchestrator;
        private readonly IxbeRex.Native.INativeOperations nativeOperations;
        private readonly ICacheManager cacheManager;
        private readonly IFileRecoverManager fileRecoverManager;
        private readonly IJournal journal;
        private readonly IFeatureManager featureManager;
        private readonly ISystemNotification systemNotification;
        private readonly IAvailabilityTracker availabilityTracker;
        /// <summary>
        /// This switch is distinct from availabilityTracker. ForceOnlineMode and ForceOfflineMode
        /// set its reasons, and the menus report offline mode as this switch alone being
        /// unavailable.
        /// </summary>
        private readonly ManualSwitchAvailabilityTracker manualAvailabilitySwitch;
        private readonly WebBrowserOpener webBrowserOpener;
        private readonly CopyToClipboard copyToClipboard;
        private readonly ApplicationRestarter applicationRestarter;
        private readonly IMetricsReporter metricsReporter;

        /// <summary>
        /// Each dependency is stored exactly as passed, with no null checks.
        /// </summary>
        public IPCServiceHelper(
            string mountPoint, 
            bool isDev, 
            bool enableShareInBrowser, 
            UserInfo userInfo,
            IMetadataManager metadataManager, 
            IFetchFolderManager fetchFolderManager, 
            IJournalChangeReferenceManager journalChangeRefManager,
            IFavoriteDataManager favoriteDataManager,
            IFavoriteResourceRefresher favoriteResourceRefresher,
            LockManager lockManager, 
            Optional<ILogsUploadOrchestrator> logsOrchestrator,
            IxbeRex.Native.INativeOperations nativeOperations,
            ICacheManager cacheManager,
            IFileRecoverManager fileRecoverManager,
            IJournal journal,
            IFeatureManager featureManager,
            ISystemNotification systemNotification,
            IAvailabilityTracker availabilityTracker,
            ManualSwitchAvailabilityTracker manualAvailabilitySwitch,
            WebBrowserOpener webBrowserOpener,
            CopyToClipboard copyToClipboard,
            ApplicationRestarter applicationRestarter,
            IMetricsReporter metricsReporter
            )
        {
            this.mountPoint = mountPoint;
            this.isDev = isDev;
            this.enableShareInBrowser = enableShareInBrowser;
            this.userInfo = userInfo;
            this.metadataManager = metadataManager;
            this.fetchFolderManager = fetchFolderManager;
            this.journalChangeRefManager = journalChangeRefManager;
            this.favoriteDataManager = favoriteDataManager;
            this.favoriteResourceRefresher = favoriteResourceRefresher;
            this.lockManager = lockManager;
            this.logsOrchestrator = logsOrchestrator;
            this.nativeOperations = nativeOperations;
            this.cacheManager = cacheManager;
            this.fileRecoverManager = fileRecoverManager;
            this.journal = journal;
            this.featureManager = featureManager;
            this.systemNotification = systemNotification;
            this.availabilityTracker = availabilityTracker;
            this.manualAvailabilitySwitch = manualAvailabilitySwitch;
            this.webBrowserOpener = webBrowserOpener;
            this.copyToClipboard = copyToClipboard;
            this.applicationRestarter = applicationRestarter;
            this.metricsReporter = metricsReporter;
        }

        public void Deregister()
        {
            LOG.Debug("Deregister option selected, recovering all entries in the journal ....");
            // Only passes RestartReason.ToDeregister to the restarter delegate. No journal
            // recovery happens in this method itself.
            applicationRestarter(RestartReason.ToDeregister);
        }

        public void RecoverJournalEntriesAndResetAppSettings(bool performCreateDeleteEliding)
        {
            // Supplies AppSettings.Reset as the reset step. The internal overload takes the step
            // as a parameter, so a different reset action can be passed in.
            RecoverJournalEntriesAndResetAppSettings(performCreateDeleteEliding, AppSettings.Reset);
        }

        internal void RecoverJournalEntriesAndResetAppSettings(bool performCreateDeleteEliding, Action settingsResetter)
        {
            LOG.Debug("Recovering all entries in the journal ....");
            try
            {
                string reportName = "RecoverJournalOnLogout";
                // Recovery of the remaining journal messages runs inside a metrics report named
                // RecoverJournalOnLogout. performCreateDeleteEliding is passed through unchanged,
                // and the recovery reason is fixed to the logout one.
                metricsReporter.CreateReport(reportName)
                    .Instrument(
                        "local",
                        () => {
                            JournalReaderFactory.RecoverRemainingJournalMessages(
                                metadataManager,
                                fileRecoverManager,
                                journal,
                                cacheManager,
                                performCreateDeleteEliding,
                                featureManager,
                                metricsReporter,
                                availabilityTracker,
                                systemNotification,
                                RecoveryReason.RecoveryJournalOnLogout);
                        },
                        false);
            }
            catch (Exception e)
            {
                // On failure the user is notified and the method returns before the reset step, so
                // settings are reset only after recovery finishes without throwing.
                LOG.Error("Failure when recovering journal entries, aborting logout operation", e);
                systemNotification.ShowNotification(StringResources.RecoverJournalFailedOnLogout);
                return;
            }

            LOG.Debug("Resetting the settings ....");
            settingsResetter();
        }

        public void InvalidateAccessToken()
        {
            userInfo.InvalidateAccessToken();
        }

        public void InvalidateAuthenticationTokens()
        {
            LOG.Debug("Invalidating refresh and access tokens.");

            // Both tokens are cleared, the refresh token first. InvalidateAccessToken alone leaves
            // the refresh token in place.
            userInfo.InvalidateRefreshToken();
            userInfo.InvalidateAccessToken();
        }

        public string GetUnavailableReasons()
        {
            // Joins the reason names with bare commas. For two reasons named A and B the result is
            // A,B, and with no reasons the result is an empty string.
            return string.Join(",", availabilityTracker.GetUnavailableReasons().Select(r => r.ToString()).ToList());
        }

        public UserInfo GetUserInfo()
        {
            return userInfo;
        }

        public bool CopyResourceWebLink(string resourcePath)
        {
            // Returns true only when every step succeeds: an organization name is known, the path
            // is under the mount point, metadata is cached, and both building the URL and copying
            // it complete. An exception from either of those last two is logged at debug level and
            // reported as false.
            if (userInfo == null || !userInfo.OrganizationName.HasValue)
                return false;

            string relativePath;
            if (!IsOurResource(resourcePath, out relativePath))
                return false;

            ResourceMetadata metadata;
            if (!metadataManager.TryGetValue(relativePath, out metadata))
                return false;

            try
            {
                string link = GetResourceUrl(relativePath, metadata);
                copyToClipboard(link);
                return true;
            }
            catch (Exception e)
            {
                LOG.Debug("Failed to copy to clipboard", e);
                return false;
            }
        }

        public bool OpenInDefaultWebBrowser(string resourcePath)
        {
            // Opens the resource's own web page, without the share dialog.
            return OpenInDefaultWebBrowser(resourcePath, false);
        }

        public bool OpenMyDocumentsInDefaultWebBrowser()
        {
            // Appends the My Documents relative path to the mount point, so the result passes
            // through IsOurResource like any user-supplied path.
            return OpenInDefaultWebBrowser(mountPoint + Constants.MY_DOCUMENTS_PATH, false);
        }

        public void OpenUserGuideInWebBrowser()
        {
            const string USER_GUIDE_URL = @"https://docs.bellatia.amazon.com/workdocs/latest/userguide/workdocs_drive_help.html";
            // Opens a fixed documentation address, with no path lookup or user check.
            webBrowserOpener(USER_GUIDE_URL);
        }

        public bool ShareResourceInDefaultWebBrowser(string resourcePath)
        {
            return OpenInDefaultWebBrowser(resourcePath, true);
        }

        /// <summary>
        ///     A main helper method used to open the resource in the default web browser (when open operation is executed)
        ///     and also to open the Share dialog (when share operation is executed).
        /// </summary>
        /// <param name="resourcePath">resource path</param>
        /// <param name="openShareDialog">whether to open share dialog right away or show the resource</param>
        /// <returns>true if the operation succeeded. false otherwise</returns>
        private bool OpenInDefaultWebBrowser(string resourcePath, bool openShareDialog)
        {
            if (userInfo == null || !userInfo.OrganizationName.HasValue)
                return false;

            string relativePath;
            if (!IsOurResource(resourcePath, out relativePath))
                return false;

            ResourceMetadata metadata;
            if (!metadataManager.TryGetValue(relativePath, out metadata))
                return false;

            // Exceptions from building the URL or from the opener are not caught here and reach
            // the caller.
            string url = GetResourceUrl(relativePath, metadata);
            if (openShareDialog)
                url = url + "?RequestAccessUserId=show";

            webBrowserOpener(url);
            return true;
        }

        /// <summary>
        /// Gets file/folder URL for the actual resource that user wants to open in the browser or share URLs.
        /// If the resource path is either MyDocuments or Shared, it returns a different url.
        /// </summary>
        /// <param name="relativePath">relative path of the resource</param>
        /// <param name="metadata">metadata of the resource</param>
        /// <returns>        
        ///     file URL or folder URL or a url of either MyDocuments or Shared
        /// </returns>
        private string GetResourceUrl(string relativePath, ResourceMetadata metadata)
        {
            // Requires OrganizationName to have a value, and both callers check this before
            // calling.
            string organizationName = userInfo.OrganizationName.Value;

            // The two special folders are matched by path before the type switch, so their
            // metadata type has no effect on the URL.
            if (relativePath == Constants.MY_DOCUMENTS_PATH)
                return IPCServiceUtils.GetWorkDocsSuffixUrl(organizationName, "mydocs");

            if (relativePath == Constants.SHARED_WITH_ME_PATH)
                return IPCServiceUtils.GetWorkDocsSuffixUrl(organizationName, "shared");

            // Constructing the URL to display the intended resource (document/folder)
            switch (metadata.Type)
            {
                case ResourceType.FILE:
                    return IPCServiceUtils.GetWorkDocsDocumentUrl(organizationName, metadata.Id);
                case ResourceType.FOLDER:
                    return IPCServiceUtils.GetWorkDocsFolderUrl(organizationName, metadata.Id);
                // Any type other than FILE or FOLDER throws here. CopyResourceWebLink turns this
                // into false, while OpenInDefaultWebBrowser lets it propagate.
                default:
                    throw new ArgumentException(
                        string.Format("Unable to construct the resource URL: type='{0}', path='{1}'", metadata.Type, relativePath));
            }
        }

        /// <summary>
        /// The result combines a bit mask of MenuOption flags with InfoParams describing the item,
        /// and ContextMenuOption.NONE means no menu at all.
        /// </summary>
        public ContextMenuOption GetContextMenuOptions(string resourcePath)
        {
            // Without an organization name every path gets NONE, the root included, since both
            // InfoParams below read that name.
            if(!userInfo.OrganizationName.HasValue)
            {
                return ContextMenuOption.NONE;
            }

            string relativePath;
            if (!IsOurResource(resourcePath, out relativePath))
                return ContextMenuOption.NONE;

            // The drive root gets drive-level options instead of item options. It is handled
            // before the availability check, so part of its menu stays while offline.
            if (relativePath == Constants.ROOT_RELATIVE_PATH)
            {
                int rootMask = 0;
                // These four options are offered whether or not the drive is available.
                // REPORT_ISSUE is included only when a logs orchestrator exists, and the 0 used
                // otherwise adds no bit.
                rootMask = addOptions(
                    rootMask, 
                    MenuOption.DEREGISTER_DRIVE,
                    MenuOption.PREFERENCES,
                    MenuOption.USER_GUIDE,
                    logsOrchestrator.HasValue ? MenuOption.REPORT_ISSUE : 0);

                // These root options are added only while availabilityTracker reports the drive as
                // available.
                if(availabilityTracker.IsAvailable())
                {
                    rootMask = addOptions(
                        rootMask,
                        MenuOption.LOGOUT,
                        MenuOption.OPEN_DRIVE_IN_BROWSER,
                        MenuOption.OFFLINE_MODE,
                        MenuOption.SHOW_ABOUT,
                        MenuOption.SYNC_FAVORITES);
                }

                // Provider-side logout is offered only behind its feature flag, independent of
                // availability.
                if(featureManager.IsFeatureEnabled(FeatureFetcher.FeatureName.PROVIDER_SIDE_LOGIN))
                {
                    rootMask = addOptions(
                        rootMask,
                        MenuOption.PROVIDER_LOGOUT);
                }

                // Root info has no resource id, type DRIVE and lock state UNKNOWN, and it is never
                // a favorite. The offline flag reflects only the manual switch, not
                // availabilityTracker.
                return new ContextMenuOption(
                    rootMask,
                    new InfoParams(
                        userInfo.OrganizationName.Value,
                        null,
                        "DRIVE",
                        LockState.UNKNOWN,
                        false,
                        favoriteDataManager.IsFavoritesSyncEnabled,
                        !manualAvailabilitySwitch.IsAvailable(),
                        AppSettings.EnablePreview));
            }

            // Any item other than the root gets no menu while the drive is unavailable.
            if(!availabilityTracker.IsAvailable())
            {
                return ContextMenuOption.NONE;
            }

            // Use path to retrieve metadata about file/folder for the userInfo's rootFolder
            ResourceMetadata metadata;
            // Unknown paths and resources in LOCAL state get no menu.
            if (!metadataManager.TryGetValue(relativePath, out metadata) || metadata.State == ResourceState.LOCAL)
            {
                return ContextMenuOption.NONE;
            }

            int itemMask = 0;
            // Every item that reaches this point gets copy-link and open-in-browser.
            itemMask = addOptions(
                itemMask,
                MenuOption.COPY_LINK,
                MenuOption.OPEN_IN_BROWSER);

            bool isSyncUsersCustomFolder = metadata.Type == ResourceType.FOLDER &&
                relativePath == Constants.MY_DOCUMENTS_PATH ||
                relativePath.StartsWith(Constants.SHARED_WITH_ME_PATH, StringComparison.Ordinal);

            // Shared in Browser option not supported for organization folders & shared resources.
            if (enableShareInBrowser && !isSyncUsersCustomFolder && metadata.Type == ResourceType.FILE)
                itemMask = addOptions(itemMask, MenuOption.SHARE_IN_BROWSER);

            bool isFavorite = false;
            // The My Documents and Shared folders themselves are not offered FAVORITE. Every other
            // item is, and it also reports whether it is already a favorite.
            if (!(metadata.Type == ResourceType.FOLDER && (
                    relativePath == Constants.MY_DOCUMENTS_PATH || 
                    relativePath == Constants.SHARED_WITH_ME_PATH)))
            {
                itemMask = addOptions(itemMask, MenuOption.FAVORITE);
                isFavorite = favoriteDataManager.IsFavorite(metadata.Id);
            }

            // Only files get the LOCK option, but the lock state below is computed for folders
            // too.
            if (metadata.Type == ResourceType.FILE)
                itemMask = addOptions(itemMask, MenuOption.LOCK);

            Optional<ResourceLock> lockInfo = lockManager.TryGet(metadata.Id);
            LockState lockState;
            if (lockInfo.HasValue)
            {
                // A lock held by the current user can be released, giving UNLOCKABLE. A lock held
                // by anyone else gives LOCKED, and no lock gives LOCKABLE.
                bool isLockHolder = object.Equals(lockInfo.Value.OwnerUserId, userInfo.Id);
                lockState = isLockHolder ? LockState.UNLOCKABLE : LockState.LOCKED;
            }
            else
            {
                lockState = LockState.LOCKABLE;
            }

            return new ContextMenuOption(
                itemMask,
                new InfoParams(
                    userInfo.OrganizationName.Value,
                    metadata.Id,
                    metadata.Type.ToString(),
                    lockState,
                    isFavorite,
                    favoriteDataManager.IsFavoritesSyncEnabled,
                    !manualAvailabilitySwitch.IsAvailable(),
                    AppSettings.EnablePreview));
        }

        public void ForceOnlineMode()
        {
            // An empty reason list sets the manual switch to available.
            manualAvailabilitySwitch.SetAvailability(new UnavailableReason[0]);
        }

        public void ForceOfflineMode(string modes)
        {
            // Splits on commas and parses each part as an UnavailableReason. Any part that fails
            // to parse throws ArgumentException, including the empty part that an empty input or a
            // doubled comma produces. Select is lazy, so parsing and any exception happen only
            // when the sequence is enumerated, after SetAvailability has received it.
            IEnumerable<UnavailableReason> unavailableModes = modes.Split(',')
                .Select(part =>
                {
                    UnavailableReason mode;
                    if (Enum.TryParse(part, out mode))
                    {
                        return mode;
                    }

                    throw new ArgumentException("Unable to parse mode " + part);
                });

            manualAvailabilitySwitch.SetAvailability(unavailableModes);
        }

        private int addOptions(int mask, params MenuOption[] flags)
        {
            // ORs each flag's integer value into the mask. For example, a mask of 0 with flags
            // worth 1 and 4 gives 5, and repeating a flag changes nothing.
            foreach (MenuOption option in flags)
                mask |= (int)option;

            return mask;
        }

        public bool CreateFavorite(string resourcePath)
        {
            return FavoriteHelper(resourcePath, true);
        }

        public bool DeleteFavorite(string resourcePath)
        {
            return FavoriteHelper(resourcePath, false);
        }

        // A helper to create/delete favorites, its reference, for a resource.
        private bool FavoriteHelper(string resourcePath, bool favorite)
        {
            string relativePath;
            ResourceMetadata metadata;

            // Returns false, changing nothing, when the path is outside the drive or has no cached
            // metadata.
            if (!IsOurResource(resourcePath, out relativePath) || !metadataManager.TryGetValue(relativePath, out metadata))
            {
                return false;
            }

            try
            {
                if (favorite)
                {
                    FavoriteResource favoriteResource = favoriteDataManager.CreateFavorite(metadata.Id, metadata.Type);
                    // A new favorite is refreshed at once only when favorites sync is on, and
                    // deleting does no refresh.
                    if (favoriteDataManager.IsFavoritesSyncEnabled)
                        favoriteResourceRefresher.RefreshFavorite(favoriteResource);
                }
                else
                {
                    favoriteDataManager.DeleteFavorite(metadata.Id, metadata.Type);
                }
                return true;
            }
            catch (Exception e)
            {
                // Failures from the data manager or the refresher are logged and reported as false
                // rather than thrown.
                LOG.Error("Unable to create/delete favorite at path='" + relativePath + "'", e);
                return false;
            }
        }

        public void Lock(string resourcePath)
        {
            string relativePath;
            ResourceMetadata metadata;
            // Unlike the favorite methods, failures are reported by throwing, and a missing path
            // or missing metadata throws LockingException.
            if (!IsOurResource(resourcePath, out relativePath) || !metadataManager.TryGetValue(relativePath, out metadata))
                throw new LockingException("Unable to find " + resourcePath);

            try
            {
                lockManager.Lock(metadata.Id);
                // The native notification runs only after a successful lock, so the path's
                // displayed state is refreshed once the change is made.
                nativeOperations.FileOrFolderUpdated(resourcePath);
            }
            catch (ResourceAlreadyCheckedOutException e)
            {
                // Being already checked out becomes ResourceLockedException, which a caller can
                // tell apart from other lock failures. An exception thrown inside a catch is not
                // caught by the general handler after it.
                throw new ResourceLockedException(e.Message);
            }
            catch (Exception e)
            {
                // Every other failure becomes LockingException, carrying only the original
                // message.
                throw new LockingException(e.Message);
            }
        }

        public void Unlock(string resourcePath)
        {
            string relativePath;
            ResourceMetadata md;
            if (!IsOurResource(resourcePath, out relativePath) || !metadataManager.TryGetValue(relativePath, out md))
                throw new LockingException("Unable to find " + resourcePath);

            try
            {
                // The unlock and the native notification are handed to
                // ExecuteWhenNoLongerReferenced, which ties them to the path having no journal
                // change reference. The id used inside comes from the metadata read before.
                journalChangeRefManager.ExecuteWhenNoLongerReferenced(
                    relativePath, 
                    () => {
                        lockManager.Unlock(md.Id);
                        nativeOperations.FileOrFolderUpdated(resourcePath);
                    });
            }
            catch (Exception e)
            {
                // Any exception that reaches this point is rethrown as LockingException, carrying
                // only its message.
                throw new LockingException(e.Message);
            }
        }

        public ResourceStatus GetResourceStatus(string resourcePath)
        {
            string relativePath;
            if (!IsOurResource(resourcePath, out relativePath))
                return ResourceStatus.UNKNOWN;

            // pendingChanges starts true and is cleared only if ExecuteUnlessIsReferenced runs the
            // action, meaning the path has no journal change reference. Most branches below then
            // return SYNCING before lock, favorite or state is considered.
            bool pendingChanges = true;
            journalChangeRefManager.ExecuteUnlessIsReferenced(
                relativePath, 
                () => { pendingChanges = false; });

            ResourceMetadata metadata;
            if (!metadataManager.TryGetValue(relativePath, out metadata))
            {
                // A path with no metadata is SYNCING while it has pending changes, and UNKNOWN
                // otherwise.
                return pendingChanges ? ResourceStatus.SYNCING : ResourceStatus.UNKNOWN;
            }

            if (lockManager.IsLocked(metadata.Id))
            {
                // A locked resource without pending changes shows LOCKED, whatever its type or
                // state.
                return pendingChanges ? ResourceStatus.SYNCING : ResourceStatus.LOCKED;
            }

            // Read before the type branch because it decides FAVORITE both for placeholder files
            // and for folders.
            bool isFavorite = favoriteDataManager.IsFavorite(metadata.Id);
            if (metadata.Type == ResourceType.FILE)
            {
                switch (metadata.State)
                {
                    case ResourceState.PRESENT:
                        return pendingChanges ? ResourceStatus.SYNCING : ResourceStatus.PRESENT;
                    case ResourceState.PLACEHOLDER:
                        // Example: a PLACEHOLDER file with no pending changes gives FAVORITE when
                        // it is a favorite, and PLACE_HOLDER otherwise.
                        return pendingChanges ? ResourceStatus.SYNCING : (isFavorite ? ResourceStatus.FAVORITE : ResourceStatus.PLACE_HOLDER);
                    // These states report SYNCING even with no pending journal changes.
                    case ResourceState.RECOVERED:
                    case ResourceState.PLACEHOLDER_BEING_DELETED:
                        return ResourceStatus.SYNCING;
                }
            }
            else if (metadata.Type == ResourceType.FOLDER)
            {
                // Folders report only SYNCING, FAVORITE or UNKNOWN, because there is no present or
                // placeholder status for a folder.
                if (pendingChanges)
                {
                    return ResourceStatus.SYNCING;
                }

                if (!isFavorite)
                {
                    return ResourceStatus.UNKNOWN;
                }

                return ResourceStatus.FAVORITE;
            }

            // Reached by file states not listed in the switch and by any other resource type.
            return ResourceStatus.UNKNOWN;
        }

        public bool IsOurResource(string resourcePath, out string relativePath)
        {
            // relativePath is null whenever the method returns false.
            relativePath = null;
            if (resourcePath == null)
            {
                return false;
            }

            // The mount point itself, compared case-insensitively, is the drive root.
            if (resourcePath.Equals(mountPoint, StringComparison.InvariantCultureIgnoreCase))
            {
                relativePath = Constants.ROOT_RELATIVE_PATH;
                return true;
            }

            // Every other path must start, case-insensitively, with the normalized mount point
            // followed by the root relative path.
            if (!resourcePath.StartsWith(Paths.Normalize(mountPoint) + Constants.ROOT_RELATIVE_PATH,
                    StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }

            // Keeps everything after the first mountPoint.Length characters.
            relativePath = resourcePath.Substring(mountPoint.Length);
            return true;
        }

        public bool GetIsDev()
        {
            return isDev;
        }

        public DateTime? GetFileContentModifiedTimeProvider(string resourceAbsolutePath)
        {
            // Null, blank or one-character input returns null without touching the cache.
            if (string.IsNullOrWhiteSpace(resourceAbsolutePath) || resourceAbsolutePath.Length < 2)
                return null;

            // The relative path is the text after mountPoint.Length characters, as in
            // IsOurResource.
            string resourceRelativePath = resourceAbsolutePath.Substring(mountPoint.Length);

            // On a cache hit the cached LastUpdatedDate is returned and nothing is fetched.
            if (metadataManager.ContainsKey(resourceRelativePath))
                return metadataManager.Get(resourceRelativePath).LastUpdatedDate;

            try
            {
                // Fetch parent folder, to populate metadata cache.
                fetchFolderManager.FetchFolder(Path.GetDirectoryName(resourceRelativePath), metricsReporter.CreateReport("WinClientIPCService.GetFileContentModifiedTime"), false);

                // An entry still missing after the fetch is thrown and caught just below, so it
                // ends in the same Info log and null result as a failed fetch.
                if (metadataManager.ContainsKey(resourceRelativePath))
                    return metadataManager.Get(resourceRelativePath).LastUpdatedDate;
                else
                    throw new Exception($"No lastModifiedTime found for {resourceAbsolutePath} after fetching parent folder.");
            }
            catch (Exception e)
            {
                LOG.Info("Could not retrieve file's lastModifiedTime.", e);
                return null;
            }

       }

        public string GetMountPoint()
        {
            return mountPoint;
        }
    }
}
