using System;
using System.Collections.Generic;
using System.IO;
using IxbeRex;
using IxbeRex.Cache;
using IxbeRex.SystemProperties;
using Microsoft.Win32;

namespace WinClientCommon
{
    /// <summary>
    /// Constants of the Windows programs: the system they run on, for their metrics, and the drive client's defaults
    /// and machine-wide paths.
    /// </summary>
    public static class WinClientConstants
    {
        public const SystemType SYSTEM_TYPE = SystemType.PC;

        public static readonly string OS_VERSION = Environment.OSVersion.Version.ToString();

        /// <summary>
        /// The release key of the .NET Framework 4.5 or later that is installed; 0 if there is none.
        /// </summary>
        public static readonly int DOT_NET_VERSION = ReadDotNetReleaseKey();

        public const string DEFAULT_DRIVE_LETTER = "W";

        /// <summary>
        /// MAX_PATH of Windows less the terminating null; a folder's path leaves room for an 8.3 file name (CreateDirectory).
        /// </summary>
        public const uint MAX_PATH_LENGTH = 259;
        public const uint MAX_FOLDER_PATH_LENGTH = 247;
        public const PathLengthEvalType PATH_LENGTH_EVAL_TYPE = PathLengthEvalType.Chars;

        /// <summary>
        /// The process's performance counters that are recorded: metric name to counter name.
        /// </summary>
        public static readonly Dictionary<string, string> PERFORMANCE_COUNTERS = new Dictionary<string, string>
        {
            { "WorkingSetPrivate", "Working Set - Private" },
            { "WorkingSet", "Working Set" },
            { "Handles", "Handle Count" },
            { "CpuUsage", "% Processor Time" }
        };

        /// <summary>
        /// The MSMQ queue of the journal.
        /// </summary>
        public const string QUEUE_NAME = @".\private$\WorkDriveJournal";

        /// <summary>
        /// Files that Explorer looks for in every folder: their parent folder is not fetched for them.
        /// </summary>
        public static readonly List<string> SKIP_FETCH_PARENT_FOLDER_FOR_PATHS = new List<string>
        {
            @"\desktop.ini", @"\autorun.inf", @"\folder.jpg", @"\folder.gif", @"\thumbs.db"
        };

        /// <summary>
        /// The machine-wide folder of the installation: its settings and the updates that the update service installs.
        /// </summary>
        public static readonly string INSTALLATION_DATA_ROOT = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Constants.WORKDRIVE_ROOT_RELATIVE_PATH);
        public static readonly string INSTALLATION_SETTINGS_FILE_PATH = Path.Combine(INSTALLATION_DATA_ROOT,
            Constants.INSTALLATION_SETTINGS_FILE_NAME);
        public static readonly string INSTALL_DATA_PATH = Path.Combine(INSTALLATION_DATA_ROOT, "updates");
        public static readonly string UPDATE_SERVICE_LOG_PATH = Path.Combine(INSTALLATION_DATA_ROOT, "logs", "UpdateService*.log");

        public static readonly TimeSpan AUTOUPDATE_APPCAST_CHECK_INTERVAL = TimeSpan.FromHours(4);

        /// <summary>
        /// Sentinel files in an update's folder: the installer is downloaded; the update service may install it.
        /// </summary>
        public const string AUTOUPDATE_INSTALLER_DOWNLOADED_SENTINEL = "downloaded";
        public const string AUTOUPDATE_INSTALLER_DOINSTALL_SENTINEL = "doinstall";

        private static int ReadDotNetReleaseKey()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
            {
                return key?.GetValue("Release") as int? ?? 0;
            }
        }
    }
}
