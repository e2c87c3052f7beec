/*
 * Maps settings from JSON keys of the same names through Newtonsoft.Json attributes. Every member
 * ignores JSON null, so a null in the input is skipped and the member keeps its default; on
 * output, null strings are left out.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Amazon.Workdocs.Drive.Backup.Config
{
    public class JsonConfig
    {
        /// <summary>
        /// The file search joins this with the machine name and lists every file below it, so it
        /// must hold a non-null path before any search.
        /// </summary>
        [JsonProperty("BackupRoot", NullValueHandling = NullValueHandling.Ignore)]
        public string BackupRoot { get; set; }

        /// <summary>
        /// For this and the other int and bool members, an absent or null key leaves 0 or false,
        /// and a reader cannot tell that apart from an explicit 0 or false.
        /// </summary>
        [JsonProperty("EventTimer", NullValueHandling = NullValueHandling.Ignore)]
        public int EventTimer { get; set; }

        [JsonProperty("StagingTimer", NullValueHandling = NullValueHandling.Ignore)]
        public int StagingTimer { get; set; }

        [JsonProperty("ActionTimer", NullValueHandling = NullValueHandling.Ignore)]
        public int ActionTimer { get; set; }

        [JsonProperty("SyncTaskTimer", NullValueHandling = NullValueHandling.Ignore)]
        public int SyncTaskTimer { get; set; }

        [JsonProperty("BackupInfoInWorkDriveTimer", NullValueHandling = NullValueHandling.Ignore)]
        public int BackupInfoInWorkDriveTimer { get; set; }

        [JsonProperty("FileWatchersTrackingTimer", NullValueHandling = NullValueHandling.Ignore)]
        public int FileWatchersTrackingTimer { get; set; }

        [JsonProperty("OwnerRegistry", NullValueHandling = NullValueHandling.Ignore)]
        public string OwnerRegistry { get; set; }

        [JsonProperty("FileSizeMax", NullValueHandling = NullValueHandling.Ignore)]
        public int FileSizeMax { get; set; }

        [JsonProperty("DefaultQueueThreshold", NullValueHandling = NullValueHandling.Ignore)]
        public int DefaultQueueThreshold { get; set; }

        [JsonProperty("DefaultDirectory", NullValueHandling = NullValueHandling.Ignore)]
        public string DefaultDirectory { get; set; }

        [JsonProperty("IsBackupExempt", NullValueHandling = NullValueHandling.Ignore)]
        public bool IsBackupExempt { get; set; }

        [JsonProperty("IsFirstRun", NullValueHandling = NullValueHandling.Ignore)]
        public bool IsFirstRun { get; set; }

        [JsonProperty("BackupEnabled", NullValueHandling = NullValueHandling.Ignore)]
        public bool BackupEnabled { get; set; }

        [JsonProperty("MeteredConnection", NullValueHandling = NullValueHandling.Ignore)]
        public bool MeteredConnection { get; set; }

        [JsonProperty("PauseBackup", NullValueHandling = NullValueHandling.Ignore)]
        public bool PauseBackup { get; set; }

        /// <summary>
        /// Starts as an empty list, so an absent or null key leaves an empty list instead of null;
        /// a JSON array is added into this same instance.
        /// </summary>
        [JsonProperty("FileTypeBlackList", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> FileTypeBlackList = new List<string>();

        [JsonProperty("UserProfileDeny", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> UserProfileDeny = new List<string>();
    }
}
