using System;

namespace IxbeRex.Settings
{
    /// <summary>
    /// The drive's settings file, read and written by <see cref="AppSettings"/>.
    /// </summary>
    public class DriveConfiguration : BaseConfiguration
    {
        public DriveUserSettings UserSettings = new DriveUserSettings();
    }

    public class DriveUserSettings
    {
        public string UserId { get; set; }
        public string SiteId { get; set; }
        public char? UserDriveLetter { get; set; }
        public string RootFolderId { get; set; }
        public string Region { get; set; }
        public bool FavSyncStatus { get; set; }
        public bool OnlineStatus { get; set; } = true;
        public bool EnablePreview { get; set; }
        public bool CleanStart { get; set; }
        public bool EnableBackup { get; set; }
        public long UserAllocatedSpace { get; set; }
        public long UserUsedSpace { get; set; }
        public string RefreshToken { get; set; }
        public string AccessToken { get; set; }
        public string MetricsToken { get; set; }
        public DateTime MetricsTokenExpirationDateTime { get; set; }
        public string Salt { get; set; }
        public DateTime AccessTokenExpiry { get; set; }
    }
}
