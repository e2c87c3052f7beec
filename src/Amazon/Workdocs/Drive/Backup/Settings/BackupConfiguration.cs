/*
 * Root object of the settings file; BackupUserSettings starts non-null, and a JSON null keeps it.
 */
using Amazon.Workdocs.Drive.Backup.DAO;
using IxbeRex.Settings;
using Newtonsoft.Json;

namespace Amazon.Workdocs.Drive.Backup.Settings
{
    public class BackupConfiguration : BaseConfiguration
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public BackupUserSettings BackupUserSettings = new BackupUserSettings();
    }
}
