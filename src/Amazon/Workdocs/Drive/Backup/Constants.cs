/*
 * Defines the application's fixed names and derives its per-user data paths, composing
 * embedded-resource names from the library namespace plus folder and file name. The storage paths
 * live under the user's application data folder, so the backup database resolves to
 * ApplicationData\Amazon\BELLATIAWorkDocsDriveClient\BackupData\SolleDex.db.
 */
using System;
using System.IO;

namespace Amazon.Workdocs.Drive.Backup
{
    public static class Constants
    {
        private const string CONFIG_HOLDER = "Config";
        private const string APP_CONFIG_FILE_NAME = "Config.json";
        private const string BACKUP_INFO_FOLDER = "MyBackupInfo";
        private const string BACKUP_RESTORE_CONFIG_FILENAME = "BackupRestoreConfig.xml";

        public const string PROGRAM_NAME = "BELLATIAWorkDocsDriveClient";
        public const string BACKUP_DB_FOLDER_NAME = "BackupData";
        public const string DB_FILE_NAME = "SolleDex.db";
        public const string BACKUP_LIB_NAMESPACE = "Amazon.Workdocs.Drive.Backup";
        public const string DOT_SEPARATOR = ".";
        public const string BACKUP_INFO_FILENAME = "BackupInfo.xml";
        /// <summary>
        /// Embedded resources are addressed as namespace.folder.file, so this evaluates to
        /// "Amazon.Workdocs.Drive.Backup.Config.Config.json".
        /// </summary>
        public const string APP_CONFIG_FILE_RESOURCE_NAME =
            BACKUP_LIB_NAMESPACE + DOT_SEPARATOR + CONFIG_HOLDER + DOT_SEPARATOR + APP_CONFIG_FILE_NAME;
        /// <summary>
        /// Evaluates to "Amazon.Workdocs.Drive.Backup.MyBackupInfo.BackupRestoreConfig.xml", the
        /// name BackupInfoManager uses to load its XML config.
        /// </summary>
        public const string BACKUP_RESTORE_CONFIG_FILE_RESOURCE_NAME =
            BACKUP_LIB_NAMESPACE + DOT_SEPARATOR + BACKUP_INFO_FOLDER + DOT_SEPARATOR + BACKUP_RESTORE_CONFIG_FILENAME;

        public const string UPLOAD_ACTION = "UPLOAD";
        public const string DELETE_ACTION = "DELETE";

        /// <summary>
        /// These static fields initialize in textual order, and each path builds on the one above
        /// it, so moving a line above its dependency would make it read null.
        /// </summary>
        public static readonly string BackupRootRelativePath = Path.Combine("Amazon", PROGRAM_NAME);
        public static readonly string AppDataPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), BackupRootRelativePath);
        public static readonly string BackupDbFolderPath = Path.Combine(AppDataPath, BACKUP_DB_FOLDER_NAME);
        public static readonly string BackupDbPath = Path.Combine(BackupDbFolderPath, DB_FILE_NAME);

        // The IxbeRex.Constants values that the library's callers read through this class.
        public static readonly string ROOT_RELATIVE_PATH = IxbeRex.Constants.ROOT_RELATIVE_PATH;
        public static readonly string APP_DATA_PATH = IxbeRex.Constants.APP_DATA_PATH;
        public static readonly string BACKUP_APP_DATA_PATH = IxbeRex.Constants.BACKUP_APP_DATA_PATH;
        public static readonly string BACKUP_SETTINGS_FILE_PATH = IxbeRex.Constants.BACKUP_SETTINGS_FILE_PATH;
    }
}
