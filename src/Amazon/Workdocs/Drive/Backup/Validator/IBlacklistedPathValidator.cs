/*
 * Contract that reports whether a given path is blacklisted from backup.
 */
namespace Amazon.Workdocs.Drive.Backup.Validator
{
    public interface IBlacklistedPathValidator
    {
        bool IsPathBlacklisted(string path);
    }
}
