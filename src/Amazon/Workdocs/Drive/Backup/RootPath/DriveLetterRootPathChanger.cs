namespace Amazon.Workdocs.Drive.Backup.RootPath
{
    /// <summary>
    /// Keeps the drive letter of a local path as a folder of the backup: "C:\Users\me" is backed up under "C\Users\me",
    /// the path that <see cref="Restore.RestoreManager"/> reads back.
    /// </summary>
    public class DriveLetterRootPathChanger : IRootPathChanger
    {
        public string ChangeRootPath(string fullPath)
        {
            return fullPath.Replace(":", string.Empty);
        }
    }
}
