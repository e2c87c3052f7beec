/*
 * Contract that maps a full path onto a different root path.
 */
namespace Amazon.Workdocs.Drive.Backup.RootPath
{
    public interface IRootPathChanger
    {
        string ChangeRootPath(string fullPath);
    }
}
