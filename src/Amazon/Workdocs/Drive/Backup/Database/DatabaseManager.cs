using System;
using System.IO;
using Amazon.Workdocs.Drive.Backup.DataModel;
using Microsoft.EntityFrameworkCore;

namespace Amazon.Workdocs.Drive.Backup.Database
{
    using Directory = System.IO.Directory;

    public class DatabaseManager
    {
        private static string dbPath;

        /// <summary>
        /// Sets up the internal the location of the SolleDex db file to use and performs migrations on it.
        /// This method must be called first before any db operations can be performed.
        /// </summary>
        public static void SetupDatabase()
        {
            SetupDatabase(BackupLibConstants.BackupDbFolderPath);
        }

        /// <summary>
        /// Used to specify the db home directory explicitly.
        /// </summary>
        /// <param name="dbFolderPath">The folder to put the db into</param>
        internal static void SetupDatabase(string dbFolderPath)
        {
            dbPath = Path.Combine(dbFolderPath, "SolleDex.db");
            Directory.CreateDirectory(dbFolderPath);

            using (var dbContext = GetConnection())
            {
                dbContext.Database.Migrate();
            }
        }

        /// <summary>
        /// Returns a BackupContext used for interfacing with the internal db. The caller is responsible for disposing of the context after use.
        /// </summary>
        /// <returns>The configured BackupContext</returns>
        public static BackupContext GetConnection()
        {
            if (String.IsNullOrWhiteSpace(dbPath))
            {
                throw new ArgumentException($"Database Path not initialized. Must call SetupDatabase first");
            }

            return new BackupContext(dbPath);
        }
    }
}
