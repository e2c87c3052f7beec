namespace RenvaLia.Logs
{
    /// <summary>
    /// Contains the paths used when archiving logs.
    /// </summary>
    public class LogArchivePaths
    {
        public string ClientLogPath { get; private set; }

        // sent logs are kept in a different directory
        public string SentLogPath { get; private set; }

        /// <summary>
        /// When null or empty, installation logs are skipped entirely.
        /// </summary>
        public string InstallDataPath { get; set; }
        public string InstallerLogFileName { get; set; }

        public string AutoUpdaterServiceLogPathPattern { get; set; }

        /// <summary>
        /// When null or empty, crash logs are skipped and SaveCrashLog returns false.
        /// </summary>
        public string CrashesLogPathPattern { get; set; }

        public LogArchivePaths(string mainLogPath, string sentLogPath)
        {
            ClientLogPath = mainLogPath;
            SentLogPath = sentLogPath;
        }
    }
}
