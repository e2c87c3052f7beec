using System;

namespace Amazon.Workdocs.Drive.Backup.DataModel
{
    /// <summary>
    /// Both paths are stored relative, alongside MachineName. RemoteFileIndexId is generated on
    /// insert, and BackupTime is stored as given.
    /// </summary>
    public class RemoteFileIndex
    {
        public int RemoteFileIndexId { get; set; }
        
        public string MachineName { get; set; }
        
        /// <summary>
        /// Relative path on remote machine
        /// </summary>
        public string RemotePath { get; set; }

        /// <summary>
        /// Relative path on local machine
        /// </summary>
        public string LocalPath { get; set; }
        
        public string FileName { get; set; }
        
        public string FileType { get; set; }

        public DateTime BackupTime { get; set; }

    }
}
