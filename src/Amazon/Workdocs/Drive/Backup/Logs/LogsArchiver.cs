/*
 * Builds a support zip at the given path from a fresh, randomly named temp folder. Into that
 * folder go exported Application and System event logs, backup log files from the assembly folder,
 * another client log from roaming application data, the host name, and an Xray.txt of process,
 * disk, network, uptime and reboot-pending details. Each step appends progress or error lines to a
 * string passed from call to call; that string is written as SupportArchiveCreation.log before the
 * folder is zipped. Every step except the backup log copy catches its own errors so the run
 * continues.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Reflection;
using Amazon.Workdocs.Drive.Backup.DataModel;
using log4net;
using Microsoft.Win32;

namespace Amazon.Workdocs.Drive.Backup.Logs
{
    using Directory = System.IO.Directory;

    internal class LogsArchiver : ILogsArchiver
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(LogsArchiver));

        public void GenerateSupportArchive(string archivePath)
        {
            var resultString = string.Empty;
            // A random folder name keeps separate runs from writing into each other's files.
            var tempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(tempPath);

            var outputArchivePath = archivePath;
            // Each step returns the string extended with its own lines, so step order is the order
            // of lines in the creation log.
            resultString = ExportApplicationEventViewerLog(tempPath, resultString);
            resultString = ExportSystemEventViewerLog(tempPath, resultString);
            // Not wrapped in a handler, so a copy error here ends the run before any archive is
            // written.
            CaptureBackupLogs(tempPath);
            resultString = CaptureWorkdriveLog(tempPath, resultString);
            resultString = CaptureHostname(tempPath, resultString);
            resultString = CaptureXRayData(tempPath, resultString);
            // Written before zipping so the creation log is part of the archive.
            WriteResultStringToArchive(tempPath, outputArchivePath, resultString);
            CreateZipArchive(tempPath, outputArchivePath);
        }

        private static void CaptureBackupLogs(string tempDirectory)
        {
            var assemblyDirectory = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            // Only files matching backup*.log in the assembly's own folder are copied, not
            // subfolders.
            foreach (var logFile in assemblyDirectory.EnumerateFiles("backup*.log", SearchOption.TopDirectoryOnly))
            {
                File.Copy(logFile.FullName, Path.Combine(tempDirectory, logFile.Name));
            }
        }

        private static string CaptureWorkdriveLog(string tempDirectory, string resultString)
        {
            var message = string.Empty;
            var path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Amazon\BELLATIAWorkDocsDriveClient\logs\log";
            var dest = Path.Combine(tempDirectory, @"WorkDrive.log");

            try
            {
                // Copying fails when the source file is missing; the error is added to the
                // creation log and the run goes on.
                File.Copy(path, dest);
                message = $"{DateTime.Now} - Extracted WorkDrive log.";
                resultString = $"{resultString}{message}\n";
            }
            catch (Exception ex)
            {
                message = $"Failed to collect {path}. Error: {ex}";
                resultString = $"{resultString}{message}\n";
                Log.Error(message);
            }

            return resultString;
        }

        private static string ExportApplicationEventViewerLog(string tempDirectory, string resultString)
        {
            string message;
            var newFile = Path.Combine(tempDirectory, @"Application.evt");
            try
            {
                using (var eventLogSession = new EventLogSession())
                {
                    // The "*" query exports every event, false makes query errors fail the export,
                    // and messages are included in the current culture. Exceptions other than the
                    // three caught types escape and stop the run.
                    eventLogSession.ExportLogAndMessages("Application", PathType.LogName, "*", newFile, false, CultureInfo.CurrentCulture);
                    message = $"{DateTime.Now} - Exported and archived the Application Event Log to {Path.GetFileName(newFile)}";
                    resultString = $"{resultString}{message}\n";
                    Log.Info($"Exported and archived the Application Event Log to {Path.GetFileName(newFile)}");
                }
            }
            catch (UnauthorizedAccessException e)
            {
                message = "An error occurred exporting Application Event Log... Insufficient privileges: " + e;
                resultString = $"{resultString}{message}\n";
                Log.Error(message);
            }
            catch (EventLogNotFoundException e)
            {
                message = "An error occurred exporting Application Event Log... Error:" + e;
                resultString = $"{resultString}{message}\n";
                Log.Error(message);
            }
            catch (EventLogException e)
            {
                message = "An error occurred exporting Application Event Log... Error:" + e;
                resultString = $"{resultString}{message}\n";
                Log.Error(message);
            }

            return resultString;
        }

        private static string CaptureHostname(string tempDirectory, string resultString)
        {
            var hostname = Environment.MachineName;
            var hostnamePath = Path.Combine(tempDirectory, "hostname.txt");
            try
            {
                // Success adds no line to the creation log; only a failure is recorded.
                File.WriteAllText(hostnamePath, hostname);
            }
            catch (Exception ex)
            {
                var message = $"Failed to collect hostname. Error: {ex}";
                resultString = $"{resultString}{message}\n";
                Log.Error(message);
            }

            return resultString;
        }

        private static string ExportSystemEventViewerLog(string tempDirectory, string resultString)
        {
            string message;
            var newFile = Path.Combine(tempDirectory, @"System.evt");
            try
            {
                using (var eventLogSession = new EventLogSession())
                {
                    // Same export as the Application log, applied to the System log.
                    eventLogSession.ExportLogAndMessages("System", PathType.LogName, "*", newFile, false, CultureInfo.CurrentCulture);
                    message = $"{DateTime.Now} - Exported and archived the System Event Log to {Path.GetFileName(newFile)}";
                    resultString = $"{resultString}{message}\n";
                    Log.Info($"Exported and archived the System Event Log to {Path.GetFileName(newFile)}");
                }
            }
            catch (UnauthorizedAccessException e)
            {
                message = "An error occurred exporting System Event Log... Insufficient privileges: " + e;
                resultString = $"{resultString}{message}\n";
                Log.Error(message);
            }
            catch (EventLogNotFoundException e)
            {
                message = "An error occurred exporting System Event Log... Error:" + e;
                resultString = $"{resultString}{message}\n";
                Log.Error(message);
            }
            catch (EventLogException e)
            {
                message = "An error occurred exporting System Event Log... Error:" + e;
                resultString = $"{resultString}{message}\n";
                Log.Error(message);
            }

            return resultString;
        }

        private static string CaptureXRayData(string tempDirectory, string resultString)
        {
            string message;
            try
            {
                // Any exception from opening the file escapes WriteXrayData and is recorded here;
                // section errors are handled inside each writer.
                WriteXrayData(Path.Combine(tempDirectory, "Xray.txt"));
                message = $"{DateTime.Now} - Xray data written.";
                resultString = $"{resultString}{message}\n";
            }
            catch (Exception ex)
            {
                message = $"Failed to collect Xray data. Error: {ex}";
                resultString = $"{resultString}{message}\n";
                Log.Error(message);
            }

            return resultString;
        }

        private static void WriteResultStringToArchive(string tempDirectory, string destination, string resultString)
        {
            string message;
            try
            {
                // The zip step refuses to overwrite an existing file, so an old archive at the
                // destination is deleted first and the deletion is noted in the creation log.
                if (File.Exists(destination))
                {
                    File.Delete(destination);
                    message = $"{DateTime.Now} - Deleted existing support archive.";
                    resultString = $"{resultString}{message}\n";
                }
                File.WriteAllText(Path.Combine(tempDirectory, @"SupportArchiveCreation.log"), resultString);
            }
            catch (Exception ex)
            {
                // This failure goes only to the application log, since the creation log itself
                // could not be written.
                message = "An error occurred creating SupportArchiveCreation.log... Error:" + ex;
                Log.Error(message);
            }
        }

        private static void CreateZipArchive(string tempDirectory, string destination)
        {
            bool isFileCreated;
            string message;
            try
            {
                // Adds the temp folder's contents as entries, without the folder itself as a
                // parent entry.
                ZipFile.CreateFromDirectory(tempDirectory, destination);
                isFileCreated = true;
            }
            catch (Exception ex)
            {
                message = $"An error occurred creating zip file: '{destination}'...";
                Log.Error(message, ex);
                isFileCreated = false;
            }

            // The outcome is reported only through the application log; the method does not return
            // it to the caller.
            if (isFileCreated)
            {
                message = $"Successfully created support archive at path: {destination}";
                Log.Info(message);
                return;
            }

            message = "Failed to created support archive file.";
            Log.Error(message);
        }

        private static void WriteXrayData(string xrayFilePath)
        {
            // Opened in append mode, which just creates the file because the temp folder is new;
            // sections appear in the order called below.
            using (var file = new StreamWriter(xrayFilePath, true))
            {
                // Write out the information
                WriteProcessInfoToFile(file);
                WriteDriveInfoToFile(file);
                WriteNetworknfoToFile(file);
                WriteUptimeInfoToFile(file);
                WriteRebootPendingInfoToFile(file);
            }
        }

        private static void WriteProcessInfoToFile(StreamWriter file)
        {
            // Each section catches its own errors so one failing command does not keep the
            // remaining sections out of the file.
            try
            {
                file.WriteLine("Process Information: ");
                file.WriteLine("===================" + Environment.NewLine);
                // Start the child process.
                var processInformation = new ProcessStartInfo
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = "cmd.exe",
                    Arguments = "/C tasklist /v /nh /fo table | sort",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var processInfo = new Process {StartInfo = processInformation})
                {
                    processInfo.Start();
                    // Reading all output before waiting avoids a hang when the child fills the
                    // output pipe and blocks.
                    var output = processInfo.StandardOutput.ReadToEnd();
                    processInfo.WaitForExit();
                    file.WriteLine(output);
                }
            }
            catch (Exception ex)
            {
                file.WriteLine("Failed to collect process information for Xray: " + ex.Message, EventLogEntryType.Error, 19);
            }
        }

        private static void WriteDriveInfoToFile(StreamWriter file)
        {
            try
            {
                file.WriteLine("Disk Information: ");
                file.WriteLine("================" + Environment.NewLine);
                // Start the child process.
                var diskInformation = new ProcessStartInfo
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = "cmd.exe",
                    Arguments = "/C wmic logicaldisk get size,freespace,caption",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var diskInfo = new Process {StartInfo = diskInformation})
                {
                    diskInfo.Start();
                    var output = diskInfo.StandardOutput.ReadToEnd();
                    diskInfo.WaitForExit();
                    file.WriteLine(output);
                }
            }
            catch (Exception ex)
            {
                file.WriteLine("Failed to collect disk information for Xray: " + ex.Message, EventLogEntryType.Error, 19);
            }
        }

        private static void WriteRebootPendingInfoToFile(StreamWriter file)
        {
            try
            {
                file.WriteLine("Reboot Pending Status: ");
                file.WriteLine("=====================" + Environment.NewLine);
                // Only whether the RebootRequired key exists matters; its values are not read.
                var indicatorKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
                if (indicatorKey == null)
                {
                    file.WriteLine("False");
                }
                else
                {
                    file.WriteLine("True");
                }

                file.WriteLine();
            }
            catch (Exception ex)
            {
                file.WriteLine("Failed to collect reboot required information for Xray: " + ex.Message, EventLogEntryType.Error, 19);
            }
        }

        private static TimeSpan GetUptime()
        {
            try
            {
                // The =@ form names the single Win32_OperatingSystem instance; its LastBootUpTime
                // text is converted from the WMI date format to a DateTime.
                using (var uptime = new ManagementObject(@"\\.\root\cimv2:Win32_OperatingSystem=@"))
                {
                    var lastBootUpTime = ManagementDateTimeConverter.ToDateTime(uptime["LastBootUpTime"].ToString());

                    var now = DateTime.Now;

                    // Both times are converted to UTC before subtracting so the local offset
                    // cannot skew the result.
                    return now.ToUniversalTime() - lastBootUpTime.ToUniversalTime();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to determine system uptime: {ex.Message}");
                // On failure the message goes to the console, not the log, and the file shows
                // 00:00:00.
                return TimeSpan.Zero;
            }
        }

        private static void WriteUptimeInfoToFile(StreamWriter file)
        {
            try
            {
                file.WriteLine("System Uptime: ");
                file.WriteLine("=============" + Environment.NewLine);
                // A TimeSpan prints as days.hours:minutes:seconds, for example 3.04:05:06.1234567
                // for just over three days.
                file.WriteLine(GetUptime());
                file.WriteLine(Environment.NewLine);
            }
            catch (Exception ex)
            {
                file.WriteLine("Failed to collect system uptime information for Xray: " + ex.Message, EventLogEntryType.Error, 19);
            }
        }

        private static void WriteNetworknfoToFile(StreamWriter file)
        {
            try
            {
                file.WriteLine("Network Information: ");
                file.WriteLine("===================" + Environment.NewLine);

                // Start the child process.
                var networkInformation = new ProcessStartInfo
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = "cmd.exe",
                    Arguments = "/C ipconfig /all",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = false
                };

                using (var netInfo = new Process {StartInfo = networkInformation})
                {
                    netInfo.Start();

                    // Read the output from stdout.
                    var output = netInfo.StandardOutput.ReadToEnd();

                    // Wait for the child process to finish.
                    netInfo.WaitForExit();

                    file.WriteLine(output);
                }
            }
            catch (Exception ex)
            {
                file.WriteLine("Failed to collect IP/network information for Xray: " + ex.Message, EventLogEntryType.Error, 19);
            }
        }
    }
}
