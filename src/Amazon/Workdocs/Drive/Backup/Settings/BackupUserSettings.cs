/*
 * The MinValue default makes the first timer check start a full sync.
 */
using System;

namespace Amazon.Workdocs.Drive.Backup.Settings
{
    public class BackupUserSettings
    {
        public DateTime SyncTaskTimerFullSyncLastRunTime = DateTime.MinValue;
    }
}
