/*
 * Serves the shell-facing IPC calls for one mounted drive letter: it turns absolute paths on that
 * drive into relative paths, looks them up in the metadata manager, and answers status,
 * context-menu, link, lock and favorite requests from that metadata. Most path-based calls run
 * isOurResource and then MetadataManager.TryGetValue first. When either step fails, they return a
 * neutral value (UNSUPPORTED, NONE, false or null) or throw LockingException. Browser links are
 * built from the organization name and the resource id, then passed to processStarter, which the
 * public constructor sets to a thread-pool launcher. The remaining members hand off to toggles,
 * availability trackers, the journal reader and app-level windows.
 */
using RenvaLia.Cache;
using RenvaLia.Cache.Model;
using RenvaLia.Reference;
using RenvaLia.StorageProvider;
using RenvaLia.Sync;
using RenvaLia.Util;
using RenvaLia.Util.Net;
using DordeLix.IPC;
using AlbeRix.Logs;
using AlbeRix.Search;
using AlbeRix.View.About;
using AlbeRix.View.Logs;
using IxbeRex;
using IxbeRex.User;
using IxbeRex.Util;
using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;

namespace AlbeRix.IPC.Server
{
    /// <summary>
    /// With InstanceContextMode.Single the host routes every client call to this one instance,
    /// possibly from several threads at once. UseSynchronizationContext = false keeps those calls
    /// off any captured UI context. All state is held in readonly fields that are set once in the
    /// constructor.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false)]
    public class DefaultIPCService : IPCService
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(DefaultIPCService));

        private const StringComparison IGNORE_CASE = StringComparison.InvariantCultureIgnoreCase;

        private readonly UserInfo UserInfo;
        private readonly char DriveLetter;
        private readonly bool EnableShareInBrowser;
        private readonly bool IsDev;
        private readonly IMetadataManager MetadataManager;
        private readonly IReferenceManager<string> JournalChangeManager;
        private readonly ICacheManager cacheManager;
        private readonly IFavoriteResourceRefresher FavoriteResourceRefresher;
        private readonly IFavoriteDataManager FavoriteDataManager;
        /// <summary>
        /// Invoked by SwitchSyncFavoritesStatus and SwitchOfflineModeStatus; the bool each returns
        /// goes back to the client unchanged.
        /// </summary>
        private readonly Func<bool> syncFavoritesToggleFunc;
        private readonly Func<bool> offlineModeToggleFunc;
        private readonly LockManager lockManager;
        /// <summary>
        /// When empty, the drive menu omits log collection and InitiateLogUpload only logs a
        /// warning.
        /// </summary>
        private readonly Optional<LogsUploadOrchestrator> logUpload;
        /// <summary>
        /// Receives every URL this service opens; StartProcess is the default supplied by the
        /// public constructor.
        /// </summary>
        private readonly Action<string> processStarter;
        private readonly IAvailabilityTracker availabilityTracker;
        private readonly Optional<ISearchController> searchController;
        /// <summary>
        /// Kept apart from availabilityTracker: ForceOnlineMode and ForceOfflineMode write to it,
        /// and both menu variants report its IsAvailable() value in InfoParams.
        /// </summary>
        private readonly ManualSwitchAvailabilityTracker manualAvailabilitySwitch;
        private readonly IJournalReader journalReader;

        /// <summary>
        /// Forwards every argument to the internal constructor and supplies StartProcess as the URL
        /// launcher.
        /// </summary>
        public DefaultIPCService(UserInfo userInfo, char driveLetter,
            bool EnableShareInBrowser, bool isDev,
            IStorageProvider storageProvider, IMetadataManager metadataManager,
            IReferenceManager<string> journalChangeManager, ICacheManager cacheManager,
            IFavoriteResourceRefresher favoriteResourceRefresher, IFavoriteDataManager favoriteDataManager,
            Func<bool> syncFavoritesToggleFunc, Func<bool> offlineModeToggleFunc,
            LockManager lockManager, Optional<LogsUploadOrchestrator> logUpload,
            IAvailabilityTracker availabilityTracker, ManualSwitchAvailabilityTracker manualAvailabilitySwitch,
            Optional<ISearchController> searchController, IJournalReader journalReader
            ) : this(userInfo, driveLetter,
                    EnableShareInBrowser,isDev,storageProvider,
                    metadataManager,
                    journalChangeManager, cacheManager,
                    favoriteResourceRefresher, favoriteDataManager,
                    syncFavoritesToggleFunc, offlineModeToggleFunc,
                    lockManager, logUpload, searchController,
                    StartProcess, availabilityTracker,manualAvailabilitySwitch,
            journalReader)
        {
        }

        /// <summary>
        /// Takes the URL launcher as a parameter, so code inside the assembly can use a different
        /// one than StartProcess.
        /// </summary>
        internal DefaultIPCService(UserInfo userInfo, char driveLetter, bool EnableShareInBrowser, bool isDev,
            IStorageProvider storageProvider, IMetadataManager metadataManager, IReferenceManager<string> journalChangeManager,
            ICacheManager cacheManager,
            IFavoriteResourceRefresher favoriteResourceRefresher, IFavoriteDataManager favoriteDataManager,
            Func<bool> syncFavoritesToggleFunc, Func<bool> offlineModeToggleFunc,
            LockManager lockManager, Optional<LogsUploadOrchestrator> logUpload,
            Optional<ISearchController> searchController,
            Action<string> processStarter, IAvailabilityTracker availabilityTracker,
            ManualSwitchAvailabilityTracker manualAvailabilitySwitch,
            IJournalReader journalReader)
        {
            this.UserInfo = userInfo;
            this.DriveLetter = driveLetter;
            this.EnableShareInBrowser = EnableShareInBrowser;
            this.IsDev = isDev;
            this.MetadataManager = metadataManager;
            this.JournalChangeManager = journalChangeManager;
            this.cacheManager = cacheManager;
            this.FavoriteResourceRefresher = favoriteResourceRefresher;
            this.FavoriteDataManager = favoriteDataManager;
            this.syncFavoritesToggleFunc = syncFavoritesToggleFunc;
            this.offlineModeToggleFunc = offlineModeToggleFunc;
            this.lockManager = lockManager;
            this.logUpload = logUpload;
            this.searchController = searchController;
            this.processStarter = processStarter;
            this.availabilityTracker = availabilityTracker;
            this.manualAvailabilitySwitch = manualAvailabilitySwitch;
            this.journalReader = journalReader;
        }

        /// <summary>
        /// Returns the cached last-updated date for an absolute drive path. On a miss it fetches
        /// the parent folder once through the cache manager and checks again. Every failure path
        /// yields null instead of throwing.
        /// </summary>
        public DateTime? GetFileContentModifiedTime(string resourceAbsolutePath)
        {
            // Anything shorter than two characters cannot hold the drive prefix, so the Substring
            // below would fail.
            if (string.IsNullOrWhiteSpace(resourceAbsolutePath) || resourceAbsolutePath.Length < 2)
            {
                return null;
            }

            string resourcePath = resourceAbsolutePath.Substring((DriveLetter + ":").Length);
            if (MetadataManager.ContainsKey(resourcePath))
            {
                return MetadataManager.Get(resourcePath).LastUpdatedDate;
            }

            // If the item is missing from the cache then go to cloud and fetch the parent folder
            // so that all items within will be cached.
            try
            {
                // For \a\b.txt this fetches \a, after which the key lookup is repeated.
                cacheManager.FetchFolder(System.IO.Path.GetDirectoryName(resourcePath));

                if (MetadataManager.ContainsKey(resourcePath))
                {
                    return MetadataManager.Get(resourcePath).LastUpdatedDate;
                }

                // Thrown only to reach the catch below, so an entry still missing after the fetch
                // is logged and returns null, the same as a fetch failure.
                throw new Exception($"No lastModifiedTime found for {resourceAbsolutePath} after fetching parent folder.");
            }
            catch (Exception exception)
            {
                // Failures are logged at Info level and the caller sees only null.
                LOG.Info("Could not retrieve file's lastModifiedTime.", exception);
                return null;
            }
        }

        /// <summary>
        /// Decides the overlay status for a path. Favorite status outranks file state, and pending
        /// journal changes override most outcomes.
        /// </summary>
        public ResourceStatus GetResourceStatus(string resourcePath)
        {
            string relativePath;
            if (!isOurResource(resourcePath, out relativePath))
            {
                return ResourceStatus.UNSUPPORTED;
            }

            // Starts true and becomes false only if ExecuteUnlessIsReferenced runs the callback;
            // in every other case the path is reported as having pending changes.
            bool pendingChanges = true;
            JournalChangeManager.ExecuteUnlessIsReferenced(relativePath,
                () => { pendingChanges = false; });

            ResourceMetadata data;
            if (!MetadataManager.TryGetValue(relativePath, out data))
            {
                // A path with no metadata still shows PENDING while pendingChanges is true.
                return pendingChanges ? ResourceStatus.PENDING : ResourceStatus.UNSUPPORTED;
            }

            // Favorite status is checked before type and state, so a favorite file in CLOUD state
            // reports FAVORITE rather than CLOUD.
            if (FavoriteDataManager.IsFavorite(data.Id))
            {
                return pendingChanges ? ResourceStatus.PENDING : ResourceStatus.FAVORITE;
            }

            if (data.Type == ResourceType.FILE)
            {
                switch (data.State)
                {
                    case ResourceState.CLOUD: return pendingChanges ? ResourceStatus.PENDING : ResourceStatus.CLOUD;
                    // OFFLINE ignores pendingChanges and UPLOADING is always PENDING. Any other
                    // file state falls through to UNSUPPORTED, because the folder check below
                    // never matches a file.
                    case ResourceState.OFFLINE: return ResourceStatus.OFFLINE;
                    case ResourceState.UPLOADING: return ResourceStatus.PENDING;
                    default: break;
                }
            }

            if (data.Type == ResourceType.FOLDER)
            {
                return pendingChanges ? ResourceStatus.PENDING : ResourceStatus.UNSUPPORTED;
            }

            return ResourceStatus.UNSUPPORTED;
        }

        /// <summary>
        /// Builds the context-menu flag mask and info block for a path. A drive root gets
        /// drive-level options. Any other path gets per-resource options, but only while the drive
        /// is available, the path is known and its state is not LOCAL.
        /// </summary>
        public ContextMenuOption GetContextMenuOptions(string resourcePath)
        {
            // OrganizationName.Value is read in both results below, so its absence yields NONE.
            if (!UserInfo.OrganizationName.HasValue || !isOurResource(resourcePath, out string relativePath))
            {
                return ContextMenuOption.NONE;
            }

            // GetDirectoryName returns null for a root such as W:\, which selects the drive-level
            // menu.
            if (Path.GetDirectoryName(resourcePath) == null)
            {
                int flags = addOptions
                (
                   0,
                   MenuOption.Offline,
                   MenuOption.Settings,
                   MenuOption.ResetContext,
                   MenuOption.About,
                   logUpload.HasValue ? MenuOption.InitiateLogCollection : MenuOption.NONE
               );


                // Browser-based options are added only while the availability tracker reports
                // available.
                if (availabilityTracker.IsAvailable())
                {
                    flags = addOptions
                        (
                            flags,
                            MenuOption.OpenMyDocs,
                            MenuOption.ReopenMyDocs,
                            MenuOption.BrowseShared
                        );
                }

                // The drive entry carries no resource id, the type string "DRIVE" and
                // LockState.NONE.
                return new ContextMenuOption(flags, new InfoParams(UserInfo.OrganizationName.Value, null, "DRIVE", LockState.NONE,
                    false,
                    FavoriteDataManager.IsFavoritesSyncEnabled, manualAvailabilitySwitch.IsAvailable()));
            }

            // Per-resource options require availability, metadata and a state other than LOCAL; if
            // any of these fails, the result is NONE.
            if (!availabilityTracker.IsAvailable() || !MetadataManager.TryGetValue(relativePath, out ResourceMetadata metadata) || metadata.State == ResourceState.LOCAL)
            {
                return ContextMenuOption.NONE;
            }

            int result = addOptions(0, MenuOption.Refresh, MenuOption.Versions);

            // && binds tighter than ||, so this is true for the My Documents folder or for any
            // path starting with the shared-with-me path. Sharing below also requires a file, so
            // only the shared prefix can block it.
            bool disableLongPath =
                metadata.Type == ResourceType.FOLDER && relativePath == Constants.MY_DOCUMENTS_PATH
                || relativePath.StartsWith(Constants.SHARED_WITH_ME_PATH);

            if (EnableShareInBrowser && !disableLongPath && metadata.Type == ResourceType.FILE)
            {
                result = addOptions(result, MenuOption.ShareInBrowser);
            }

            bool isFavorite = false;
            // The My Documents and shared-with-me root folders get no Favorite option, and
            // isFavorite stays false for them.
            bool deselectFavorite = metadata.Type == ResourceType.FOLDER &&
                                    (relativePath == Constants.MY_DOCUMENTS_PATH || relativePath == Constants.SHARED_WITH_ME_PATH);
            if (!deselectFavorite)
            {
                result = addOptions(result, MenuOption.Favorite);
                isFavorite = FavoriteDataManager.IsFavorite(metadata.Id);
            }

            if (metadata.Type == ResourceType.FILE)
            {
                result = addOptions(result, MenuOption.Preview);
            }

            // The lock state is OWNED when the lock owner equals the current user id, TAKEN for
            // any other owner, and AVAILABLE when no lock is found.
            Optional<ResourceLock> maybeLock = lockManager.TryGet(metadata.Id);
            LockState lockStatus;
            if (maybeLock.HasValue)
            {
                lockStatus = Equals(maybeLock.Value.OwnerUserId, UserInfo.Id) ? LockState.OWNED : LockState.TAKEN;
            }
            else
            {
                lockStatus = LockState.AVAILABLE;
            }

            return new ContextMenuOption
                (
                    result,
                    new InfoParams(UserInfo.OrganizationName.Value, metadata.Id, metadata.Type.ToString(), lockStatus, isFavorite,
                    FavoriteDataManager.IsFavoritesSyncEnabled, manualAvailabilitySwitch.IsAvailable())
                );
        }

        /// <summary>
        /// ORs each flag's integer value into mask; repeating a flag changes nothing, because OR is
        /// idempotent.
        /// </summary>
        private static int addOptions(int mask, params MenuOption[] flags)
        {
            foreach (MenuOption flag in flags)
            {
                mask |= (int)flag;
            }
            return mask;
        }


        /// <summary>
        /// Goes through the drive-letter path, so My Documents follows the same lookup and link
        /// rules as any other resource.
        /// </summary>
        public bool OpenMyDocumentsInDefaultWebBrowser()
        {
            return OpenInDefaultWebBrowser(DriveLetter + ":" + Constants.MY_DOCUMENTS_PATH, false);
        }

        /// <summary>
        /// Returns true as soon as the URL is handed to processStarter, whether or not a browser
        /// opens.
        /// </summary>
        public bool OpenUserGuideInDefaultWebBrowser()
        {
            processStarter.Invoke("https://docs.bellatia.amazon.com/workdocs/latest/userguide/workdocs_drive_help.html");
            return true;
        }

        public bool OpenInDefaultWebBrowser(string resourcePath)
        {
            return OpenInDefaultWebBrowser(resourcePath, false);
        }

        public bool ShareResourceInDefaultWebBrowser(string resourcePath)
        {
            return OpenInDefaultWebBrowser(resourcePath, true);
        }

        /// <summary>
        /// Resolves the path to metadata and opens a web link for it, adding the share-dialog query
        /// when asked. It returns false for a missing organization, a foreign path or missing
        /// metadata, and true once the link has been handed to processStarter.
        /// </summary>
        private bool OpenInDefaultWebBrowser(string resourcePath, bool openShareDialog)
        {
            if (!UserInfo.OrganizationName.HasValue)
            {
                return false;
            }

            string relativePath;
            if (!isOurResource(resourcePath, out relativePath))
            {
                return false;
            }

            ResourceMetadata myData;
            if (!MetadataManager.TryGetValue(relativePath, out myData))
            {
                return false;
            }

            // mydocs, or folder/UUID and document/UUID
            string linkPath = null;
            string addedLocationHashTag = null;
            string linkId = null;
            // The two root folders map to fixed link ids. Everything else is addressed by type and
            // id; for example, a file with id abc gets the link id document/abc.
            if (relativePath == Constants.MY_DOCUMENTS_PATH)
            {
                linkId = "mydocs";
                linkPath = IPCServiceConstants.GetWorkDocsSuffixUrl(UserInfo.OrganizationName.Value, linkId);
            }
            else if (relativePath == Constants.SHARED_WITH_ME_PATH)
            {
                linkId = "shared";
                linkPath = IPCServiceConstants.GetWorkDocsSuffixUrl(UserInfo.OrganizationName.Value, linkId);
            }
            else
            {
                addedLocationHashTag = "{0}/{1}";
                switch (myData.Type)
                {
                    case ResourceType.FILE:
                        linkId = string.Format(addedLocationHashTag, "document", myData.Id);
                        linkPath = IPCServiceConstants.GetWorkDocsSuffixUrl(UserInfo.OrganizationName.Value, linkId);
                        break;
                    case ResourceType.FOLDER:
                        linkId = string.Format(addedLocationHashTag, "folder", myData.Id);
                        linkPath = IPCServiceConstants.GetWorkDocsSuffixUrl(UserInfo.OrganizationName.Value, linkId);
                        break;
                    default:
                        break;
                }

                // Only FILE and FOLDER produce a link; any other type throws to the IPC caller
                // instead of returning false.
                if (linkPath == null || linkId == null)
                {
                    throw new ArgumentException("Not supported resource type: " + myData.Type);
                }
            }

            if (openShareDialog)
            {
                // Appended after the suffix URL, so a shared file's link becomes its document link
                // followed by ?RequestAccessUserId=show.
                linkPath += "?RequestAccessUserId=show";
            }

            processStarter(linkPath);
            return true;
        }

        /// <summary>
        /// The default processStarter queues the launch on the thread pool, so the IPC call returns
        /// at once. A launch failure is only logged, since by then no caller is waiting for the
        /// result.
        /// </summary>
        private static void StartProcess(string destinationUrl)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    Process.Start(destinationUrl);
                }
                catch (Exception exception)
                {
                    LOG.Error("Unable to open link in default web browser.", exception);
                }
            });
        }

        /// <summary>
        /// Locks the resource at an absolute path by its id; a foreign path or missing metadata
        /// throws LockingException.
        /// </summary>
        public void Lock(string resourcePath)
        {
            string relativePath;
            if (!isOurResource(resourcePath, out relativePath))
            {
                throw new LockingException("Unable to find " + resourcePath);
            }

            ResourceMetadata metadata;
            if (!MetadataManager.TryGetValue(relativePath, out metadata))
            {
                throw new LockingException("Unable to find " + resourcePath);
            }

            try
            {
                lockManager.Lock(metadata.Id);
            }
            catch (Amazon.WorkDocs.Model.ResourceAlreadyCheckedOutException exception)
            {
                // The already-checked-out case becomes ResourceLockedException, which lets clients
                // tell it apart from other locking failures.
                throw new ResourceLockedException(exception.Message);
            }
            catch (Exception exception)
            {
                // Every other failure is rewrapped with its message only.
                throw new LockingException(exception.Message);
            }
        }

        public void Unlock(string resourcePath)
        {
            string relativePath;
            if (!isOurResource(resourcePath, out relativePath))
            {
                throw new LockingException("Unable to find " + resourcePath);
            }

            ResourceMetadata metadata;
            if (!MetadataManager.TryGetValue(relativePath, out metadata))
            {
                throw new LockingException("Unable to find " + resourcePath);
            }

            try
            {
                // The unlock is passed as a callback to ExecuteWhenNoLongerReferenced, so when it
                // runs depends on that method. Only exceptions raised during this call are wrapped
                // in LockingException.
                JournalChangeManager.ExecuteWhenNoLongerReferenced(relativePath, () => { lockManager.Unlock(metadata.Id); });
            }
            catch (Exception exception)
            {
                throw new LockingException(exception.Message);
            }
        }

        /// <summary>
        /// Accepts a path only if its root starts with DriveLetter, ignoring case, and rebuilds the
        /// rest as a relative path led by a separator. With DriveLetter W, w:\Docs\a.txt has root
        /// w:\ and yields \Docs\a.txt, while W:\ yields \.
        /// </summary>
        private bool isOurResource(string resourcePath, out string relativePath)
        {
            relativePath = null;

            string root = Path.GetPathRoot(resourcePath);
            // GetPathRoot returns null for a null path.
            if (root == null)
            {
                return false;
            }

            if (!root.StartsWith(DriveLetter.ToString(), StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }

            relativePath = Path.DirectorySeparatorChar + resourcePath.Substring(root.Length);
            return true;
        }

        public bool CreateFavorite(string resourcePath)
        {
            return FavoriteHelper(resourcePath, true);
        }

        public bool DeleteFavorite(string resourcePath)
        {
            return FavoriteHelper(resourcePath, false);
        }

        public bool SwitchSyncFavoritesStatus()
        {
            return syncFavoritesToggleFunc();
        }

        public bool SwitchOfflineModeStatus()
        {
            return offlineModeToggleFunc();
        }

        /// <summary>
        /// Creates or deletes the favorite for a path's resource. A new favorite is refreshed at
        /// once only while favorites sync is on. Any exception is logged and reported as false.
        /// </summary>
        private bool FavoriteHelper(string resourcePath, bool favorite)
        {
            string relativePath;
            if (!isOurResource(resourcePath, out relativePath))
            {
                return false;
            }

            ResourceMetadata metadata;
            if (!MetadataManager.TryGetValue(relativePath, out metadata))
            {
                return false;
            }

            try
            {
                if (favorite)
                {
                    var fav = FavoriteDataManager.CreateFavorite(metadata.Id, metadata.Type);

                    if (FavoriteDataManager.IsFavoritesSyncEnabled)
                    {
                        FavoriteResourceRefresher.RefreshFavorite(fav);
                    }
                }
                else
                {
                    FavoriteDataManager.DeleteFavorite(metadata.Id, metadata.Type);
                }
                return true;
            }
            catch (Exception e)
            {
                LOG.Error("Unable to create/delete favorite at path='" + relativePath + "'", e);
                return false;
            }
        }

        public void DeregisterAndExitApp()
        {
            // Delete deployment id file only to not delete recovered files and if
            //user re-enters same deployment id, app does not recover again
            Files.TryDeleteFile(Path.Combine(Constants.APP_DATA_PATH, "site-id"));
            // Runs after the deletion, so the restarted app starts without the site-id file.
            WorkDriveClient.RestartApp("Change WorkDocs Site");
        }

        public void ExitApp()
        {
            WorkDriveClient.ExitApp();
        }

        public void InitiateLogUpload()
        {
            if (logUpload.HasValue)
            {
                LogsUploadWindow.ShowUploadWindow(logUpload.Value);
            }
            else
            {
                LOG.Warn("Unable to log because no log orchestrator has been configured");
            }
        }

        public void ShowAboutWindow()
        {
            AboutWorkDriveForm.ShowWindow();
        }

        public void OpenBackupApp(bool showUI)
        {
            // bool.ToString passes "True" or "False" as the argument. The Process handle is
            // disposed at once, without waiting for the app.
            using (Process p = Process.Start("SolleDex.exe", showUI.ToString()))
            {
            }
        }

        public void InitiateSearch()
        {
            // Does nothing when no search controller was supplied.
            if (searchController.HasValue)
            {
                searchController.Value.ToggleWindow();
            }
        }

        public void OpenRecoveredFiles()
        {
            WorkDriveClient.OpenRecoveredFiles();
        }

        public void OpenDriveInExplorer()
        {
            //Device name here needs to be second part of symbolic link path C:
            Process.Start(DriveLetter + ":");
        }

        public UserInfo GetUserInfo()
        {
            return UserInfo;
        }

        public bool GetIsDev()
        {
            return IsDev;
        }

        /// <summary>
        /// Comma-joins the reason names, giving an empty string when nothing is unavailable.
        /// </summary>
        public string GetUnavailableReasons()
        {
            return string.Join(",", availabilityTracker
                .GetUnavailableReasons()
                .Select(r => r.ToString())
                .ToList());
        }

        public void ForceOnlineMode()
        {
            // Forcing online mode is done by passing an empty reason list to the manual switch.
            manualAvailabilitySwitch.SetAvailability(new UnavailableReason[] { });
        }

        /// <summary>
        /// Parses a comma-separated list of UnavailableReason names into the reasons handed to the
        /// manual switch.
        /// </summary>
        public void ForceOfflineMode(string modes)
        {
            string[] parts = modes.Split(',');
            // Select is lazy, so an unparsable part throws ArgumentException only when
            // SetAvailability enumerates the sequence, not at this line.
            var r = parts.Select(part =>
            {
                if (Enum.TryParse<UnavailableReason>(part, out var result))
                {
                    return result;
                }
                else
                {
                    throw new ArgumentException("Unable to parse mode " + part);
                }
            });
            manualAvailabilitySwitch.SetAvailability(r);
        }

        public void InvalidateAccessToken()
        {
            UserInfo.InvalidateAccessToken();
        }
        /// <summary>
        /// Flushes the journal reader and logs any failure instead of rethrowing it, so the IPC
        /// caller never sees an exception.
        /// </summary>
        public void ReadJournal()
        {
            LOG.Debug("Entering ReadJournal");
            try
            {
                journalReader.Flush();
                LOG.Debug("Exiting ReadJournal, finished successfully.");
            }
            catch (System.Exception exception)
            {
                LOG.Error("Exiting ReadJournal, failed to process all journal entries.", exception);
            }
            return;
        }

    }
}
