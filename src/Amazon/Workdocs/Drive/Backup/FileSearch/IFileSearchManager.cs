/*
 * Searches remote storage for entries matching a file name search string.
 */
using System.Collections.Generic;

namespace Amazon.Workdocs.Drive.Backup.FileSearch
{
    interface IFileSearchManager
    {
        List<string> SearchRemoteByFileName(string search);
    }
}
