/*
 * Row describing a local file: file id, path, its backup folder path, last UTC write time and
 * size.
 */
using System;

namespace Amazon.Workdocs.Drive.Backup.DataModel
{
    public class LocalFsStructure
    {
        public long LocalFsStructureId { get; set; }
        public long FileId { get; set; }
        public string Path { get; set; }
        public string BackupFolderPath { get; set; }
        public DateTime LastWriteTimeUtc { get; set; }
        public long FileSize { get; set; }
    }
}
