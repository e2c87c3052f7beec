using System;
using System.Security.Permissions;
using System.ServiceModel;
using IxbeRex.User;
using TalroVio.IPC;
using Environment = System.Environment;

namespace DordeLix.IPC
{
    /// <summary>
    /// States a resource (file/folder) can be in
    /// </summary>
    public enum ResourceStatus
    {
        /// <summary>
        /// Enum values cross the service boundary by member name, so renaming a member breaks
        /// clients built against the old name.
        /// </summary>
        SYNCING, FAVORITE, PRESENT, PLACE_HOLDER, UNKNOWN
    };

    /// <summary>
    /// Possible lock states of a file
    /// </summary>
    public enum LockState
    {
        /// <summary>
        /// UNKNOWN is the zero member, so it is what an InfoParams built without arguments reports.
        /// </summary>
        UNKNOWN, LOCKABLE, UNLOCKABLE, LOCKED
    };

    /// <summary>
    /// Abstraction of the resources(files or folder). Mostly used for communicating with the WebAPI
    /// </summary>
    public static class ResourceTypeStr
    {
        /// <summary>
        /// Exact casing matters: FOLDER is lowercased to build folder URLs.
        /// </summary>
        public const string FILE = "FILE";
        public const string FOLDER = "FOLDER";
        public const string DRIVE = "DRIVE";
    }

    /// <summary>
    /// Context menu options. Used in our context menu handler
    /// </summary>
    public enum MenuOption
    {
        /// <summary>
        /// Must stay zero. ContextMenuOption.ToString tests for it directly and skips it while
        /// scanning bits.
        /// </summary>
        NONE = 0x0,

        // CMD options
        COPY_LINK = 0x1,
        /// <summary>
        /// Each option is a distinct bit so that a set fits in one int via OR, e.g. COPY_LINK |
        /// LOCK = 0x81. A new option needs the next unused power of two, currently 0x2000.
        /// Renumbering changes what existing clients decode.
        /// </summary>
        OPEN_IN_BROWSER = 0x2,
        SHARE_IN_BROWSER = 0x4,
        REPORT_ISSUE = 0x8,
        DEREGISTER_DRIVE = 0x10,
        UNMOUNT_DRIVE = 0x20,
        OPEN_RECOVERED_FILES = 0x40,
        LOCK = 0x80,
        OPEN_DRIVE_IN_BROWSER = 0x100,
        FAVORITE = 0x200,
        SYNC_FAVORITES = 0x400,
        OFFLINE_MODE = 0x800,
        USER_GUIDE = 0x1000
    };

    /// <summary>
    /// Namespace and Name together identify the contract on the wire, so client and service must
    /// use the same values. EncryptAndSign requires a binding that provides message protection; a
    /// binding without it fails to open. Lock and Unlock are declared two-way because WCF rejects
    /// fault contracts on one-way operations.
    /// </summary>
    [ServiceContract(Namespace = "JaldaTec.IPC.InterProcessCommunication",
        Name = "Amazon WorkDocs Drive Communication Service",
        ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
    [AllowNonSerializableTypes]    
    public interface IPCService
    {
        /// <summary>
        /// Returns the status of the given resource.
        /// </summary>
        /// <param name="resourcePath">Absolute path to the resource.</param>
        [DemandClientUserIsServiceUser]
        [OperationContract]
        ResourceStatus GetResourceStatus(string resourcePath);

        /// <summary>
        /// Returns the last modified time of the resource at the given path. Return null if the resource is not a file.
        /// </summary>
        /// <param name="resourceAbsolutePath">Absolute path to the resource</param>
        /// <exception>If the resource path is not valid or does not exist on file system.</exception>
        [DemandClientUserIsServiceUser]
        [OperationContract]
        DateTime? GetFileContentModifiedTime(string resourceAbsolutePath);

        /// <summary>
        /// Returns the available menu options for the given resource. 
        /// </summary>
        /// <param name="resourcePath">Absolute path to the resource.</param>
        [DemandClientUserIsServiceUser]
        [OperationContract]
        ContextMenuOption GetContextMenuOptions(string resourcePath);

        /// <summary>
        /// Launches the share link for the given resource in the default web browser
        /// </summary>
        /// <param name="resourcePath">Absolute path to the resource.</param>
        [DemandClientUserIsServiceUser]
        [OperationContract]
        bool ShareResourceInDefaultWebBrowser(string resourcePath);

        /// <summary>
        /// Opens file or folder in document management console at https://host/wirkdocs/#/folder/<id>
        /// </summary>
        /// <param name="resourcePath">Absolute path to the resource.</param>
        [DemandClientUserIsServiceUser]
        [OperationContract]
        bool OpenInDefaultWebBrowser(string resourcePath);

        /// <summary>
        /// Opens My Documents root folder in document management console at https://host/wirkdocs/#/folder/<id>
        /// </summary>
        [DemandClientUserIsServiceUser]
        [OperationContract]
        bool OpenMyDocumentsInDefaultWebBrowser();

        /// <summary>
        /// Used when editing files. Once a file is put in edit mode, it needs to be locked so others (including WorkDocs website)
        /// cannot modify the file.
        /// </summary>
        /// <param name="resourcePath">Absolute path to the resource.</param>        
        /// <exception cref="LockingException">IPC middleware could throw this exception if the resource cannot be locked (taken by others). </exception>        
        [DemandClientUserIsServiceUser]       
        [OperationContract(IsOneWay = false)]
        [FaultContract(typeof(LockingException))]
        void Lock(string resourcePath);

        /// <summary>
        /// Upon completion of editing the file, the file should be unlocked.
        /// </summary>
        /// <param name="resourcePath">Absolute path to the resource.</param>        
        /// <exception cref="LockingException">IPC middleware could throw this exception if the resource cannot be released.</exception>        
        [DemandClientUserIsServiceUser]        
        [OperationContract(IsOneWay = false)]
        [FaultContract(typeof(LockingException))]
        void Unlock(string resourcePath);

        /// <summary>
        /// Create favorite link for a given resource
        /// </summary>
        /// <param name="resourcePath">Absolute path to the resource</param>
        /// <returns>If the link is created in Favorites folder.</returns>
        [DemandClientUserIsServiceUser]
        [OperationContract]
        bool CreateFavorite(string resourcePath);

        /// <summary>
        /// Delete favorite link for a given resource
        /// </summary>
        /// <param name="resourcePath">Absolute path to the resource</param>
        /// <returns>If the link is deleted from Favorites folder.</returns>
        [DemandClientUserIsServiceUser]
        [OperationContract]
        bool DeleteFavorite(string resourcePath);

        /// <summary>
        /// Sync or unsync all favorites on current drive
        /// </summary>
        /// <returns>If the status of SyncFavorite switches successfully</returns>
        [DemandClientUserIsServiceUser]
        [OperationContract]
        bool SwitchSyncFavoritesStatus();
        
        /// <summary>
        /// Switch offline mode status of the drive
        /// </summary>
        /// <returns>If the the status of OfflineMode switches successfully.</returns>
        [DemandClientUserIsServiceUser]
        [OperationContract]
        bool SwitchOfflineModeStatus();

        /// <summary>
        /// De-registers the current drive from WorkDocs and performs a graceful exit.
        /// </summary>
        [DemandClientUserIsServiceUser]
        [OperationContract]
        void DeregisterAndExitApp();

        /// <summary>
        /// Operations are two-way by default, so even void ones wait for the service reply and
        /// surface failures to the caller as exceptions.
        /// </summary>
        [DemandClientUserIsServiceUser]
        [OperationContract]
        void ExitApp();
        
        [DemandClientUserIsServiceUser]
        [OperationContract]
        void InitiateLogUpload();

        /// <summary>
        /// Launches the about window. 
        /// </summary>
        [DemandClientUserIsServiceUser]
        [OperationContract]
        void ShowAboutWindow();

        /// <summary>
        /// Opens the local backup folder in explorer or shows UI
        /// </summary>        
        /// <param name="showUI"></param>                
        [DemandClientUserIsServiceUser]
        [OperationContract]        
        void OpenBackupApp(bool showUI);
        
        [DemandClientUserIsServiceUser]
        [OperationContract]
        void InitiateSearch();

        /// <summary>
        /// Opens the recovered files
        /// </summary>        
        [DemandClientUserIsServiceUser]
        [OperationContract]
        void OpenRecoveredFiles();

        /// <summary>
        /// Opens the Windows File Explorer on this drive
        /// </summary>
        [DemandClientUserIsServiceUser]
        [OperationContract]
        void OpenDriveInExplorer();

        [DemandClientUserIsServiceUser]
        [OperationContract]
        UserInfo GetUserInfo();

        [DemandClientUserIsServiceUser]
        [OperationContract]
        bool GetIsDev();
        
        [DemandClientUserIsServiceUser]
        [OperationContract]
        string GetUnavailableReasons();        

        [DemandClientUserIsServiceUser]
        [OperationContract]
        void ForceOnlineMode();

        [DemandClientUserIsServiceUser]
        [OperationContract]
        void ForceOfflineMode(string modes);

        [DemandClientUserIsServiceUser]
        [OperationContract]
        void InvalidateAccessToken();
        
        [DemandClientUserIsServiceUser]                        
        [OperationContract]
        void ReadJournal();
        
        [DemandClientUserIsServiceUser]        
        [OperationContract]
        bool OpenUserGuideInDefaultWebBrowser();        
    }
}
