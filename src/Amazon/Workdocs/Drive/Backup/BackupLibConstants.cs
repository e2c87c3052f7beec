using System.IO;
using IxbeRex;

namespace Amazon.Workdocs.Drive.Backup
{
    /// <summary>
    /// Contains all the constants used in the BackupLib project.
    /// </summary>
    public static class BackupLibConstants
    {
        //Config holder name
        private const string CONFIG_HOLDER = "Config";

        //Config file path relative to config folder. It will be used for resource name to read the file.
        private const string APP_CONFIG_FILE_NAME = "Config.json";

        //BackuRestoreInfo 
        private const string BACKUP_INFO_FOLDER = "MyBackupInfo";

        private const string BACKUP_RESTORE_CONFIG_FILENAME = "BackupRestoreConfig.xml";

        //BackupDbFolderPath relative to appdata folder
        public const string BACKUP_DB_FOLDER_NAME = "BackupData";

        //DB file name
        public const string DB_FILE_NAME = "SolleDex.db";

        public const string BACKUP_LIB_NAMESPACE = "Amazon.Workdocs.Drive.Backup";

        public const string DOT_SEPARATOR = ".";

       
        public const string BACKUP_INFO_FILENAME = "BackupInfo.xml";  

        public const string WD_MY_BACKUP_FOLDER_NAME = "My Backup";

        /// <summary>
        /// Built from BACKUP_LIB_NAMESPACE, CONFIG_HOLDER and APP_CONFIG_FILE_NAME joined by
        /// DOT_SEPARATOR: "Amazon.Workdocs.Drive.Backup" + "." + "Config" + "." + "Config.json".
        /// Renaming the folder or file changes this name.
        /// </summary>
        public const string APP_CONFIG_FILE_RESOURCE_NAME = "Amazon.Workdocs.Drive.Backup.Config.Config.json";

        /// <summary>
        /// Same pattern with BACKUP_INFO_FOLDER and BACKUP_RESTORE_CONFIG_FILENAME as the last two
        /// parts.
        /// </summary>
        public const string BACKUP_RESTORE_CONFIG_FILE_RESOURCE_NAME = "Amazon.Workdocs.Drive.Backup.MyBackupInfo.BackupRestoreConfig.xml";

        /// <summary>
        /// Computed once, when the class is first used.
        /// </summary>
        public static readonly string BackupDbFolderPath = Path.Combine(Constants.BACKUP_APP_DATA_PATH, BACKUP_DB_FOLDER_NAME);

        public const string UPLOAD_ACTION = "UPLOAD";

        public const string DELETE_ACTION = "DELETE";
    }
}
