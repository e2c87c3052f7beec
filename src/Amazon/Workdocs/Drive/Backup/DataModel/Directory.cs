/*
 * Tracked directory row: its path and whether subdirectories are included.
 */
namespace Amazon.Workdocs.Drive.Backup.DataModel
{
    public class Directory
    {
        public int DirectoryId { get; set; }
        public string Path { get; set; }
        public bool IncludeSubdirectories { get; set; }
    }
}
