/*
 * Lazily builds one shared BackupRestoreConfig by deserializing an XML resource embedded in this
 * assembly. It then fills in real paths for the folders marked as system folders.
 * GetBackupRestoreConfig is the only public entry point, and later calls return the same object.
 */
using Amazon.Workdocs.Drive.Backup.Utils;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Amazon.Workdocs.Drive.Backup.MyBackupInfo
{
    /// <summary>
    /// This is a provider class that initializes the Backup config.
    /// </summary>
    public static class BackupRestoreConfigProvider
    {
        private static BackupRestoreConfig _backupRestoreConfig;
        private static readonly object ConfigLock = new object();

        public static BackupRestoreConfig GetBackupRestoreConfig()
        {
            if (_backupRestoreConfig == null)
            {
                lock (ConfigLock)
                {
                    // The null check is repeated inside the lock so that two threads which both
                    // saw null do not both load the config.
                    if (_backupRestoreConfig == null)
                    {
                        _backupRestoreConfig = InitializeConfig();
                    }
                }
            }

            return _backupRestoreConfig;
        }
        
        private static BackupRestoreConfig InitializeConfig()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // The name must match the embedded resource's namespace-qualified name exactly for
            // GetManifestResourceStream to find it.
            const string resourceNameConfig = "Amazon.Workdocs.Drive.Backup.MyBackupInfo.BackupRestoreConfig.xml";

            using (Stream stream = assembly.GetManifestResourceStream(resourceNameConfig))
            {
                _backupRestoreConfig = XmlHelper.ReadXml<BackupRestoreConfig>(stream);
            }
            
            PopulatePathForSystemFolders(_backupRestoreConfig);
            return _backupRestoreConfig;
        }

        private static void PopulatePathForSystemFolders(BackupRestoreConfig backupRestoreConfig)
        {
            var backupFolders = backupRestoreConfig.DefaultBackupFolders;

            if (backupFolders == null || !backupFolders.Any())
            {
                return;
            }

            foreach (var backupFolder in backupFolders)
            {
                if (!backupFolder.IsSystemFolder) continue;
                // For system folders, any path given in the XML is replaced; for example,
                // SystemFolderType MyDocuments becomes the current user's Documents path.
                backupFolder.FolderPath = System.Environment.GetFolderPath(backupFolder.SystemFolderType);
            }
        }
    }
}
