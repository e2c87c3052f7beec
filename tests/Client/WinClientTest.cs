using System;
using System.IO;
using AlbeRix;
using AlbeRix.AutoUpdate;
using IxbeRex;
using IxbeRex.AutoUpdate.InstallerValidation;
using IxbeRex.Metrics;
using IxbeRex.Settings;
using IxbeRex.SystemProperties;
using WinClientCommon;
using WinClientCommon.InstallationSettings;
using WorkDrive.Tests.StorageProvider;
using Xunit;

namespace WorkDrive.Tests.Client
{
    /// <summary>
    /// The drive client's own classes (WorkDriveClient.exe) that need no WPF: its options and its auto update.
    /// </summary>
    [Collection(StoreFixture.COLLECTION)]
    public class WinClientTest : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "workdrive-winclient-" + Guid.NewGuid().ToString("N"));
        private readonly string installationFile;
        private readonly string createdUpdatesRoot;

        public WinClientTest()
        {
            Directory.CreateDirectory(folder);
            installationFile = Path.Combine(folder, "machine", Constants.INSTALLATION_SETTINGS_FILE_NAME);
            AppSettings.Initialize(Path.Combine(folder, "settings.json"));
            // The update folder is the machine's (%ProgramData%, /usr/share under Mono): what the test creates there is removed
            string root = WinClientConstants.INSTALL_DATA_PATH;
            while (!Directory.Exists(Path.GetDirectoryName(root))) root = Path.GetDirectoryName(root);
            createdUpdatesRoot = Directory.Exists(root) ? null : root;
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
            if (createdUpdatesRoot != null && Directory.Exists(createdUpdatesRoot)) Directory.Delete(createdUpdatesRoot, true);
        }

        [Fact]
        public void TheOptionsOfTheReadmeAreParsedAndAnInvalidDriveLetterFallsBack()
        {
            var installation = new JsonWriteableInstallationSettings(installationFile);
            var options = new WinClientOptions(new[] { "--driveLetter", "X", "--volumeLabel", "Docs",
                "--updateAppcastLocation", "file:///tmp/Updates.xml", "--BlockAutoUpdate", "true", "--cleanStart" }, installation);
            Assert.Equal('X', options.DriveLetter);
            Assert.Equal("Docs", options.VolumeLabel);
            Assert.Equal("file:///tmp/Updates.xml", options.UpdateAppcastLocation);
            Assert.True(options.BlockAutoUpdate);
            Assert.True(options.CleanStart);

            options = new WinClientOptions(new string[0], installation);
            Assert.Equal('W', options.DriveLetter);
            Assert.Equal("WorkDocs", options.VolumeLabel);
            Assert.Equal("https://updates.example/Windows/Updates.xml", options.UpdateAppcastLocation);

            // An invalid letter: the installation settings' letter, else the user's last choice, else W
            AppSettings.UserDriveLetter = 'V';
            Assert.Equal('V', new WinClientOptions(new[] { "--driveLetter", "C" }, installation).DriveLetter);
            new JsonWriteableInstallationSettings(installationFile) { DriveLetter = "Y" };
            installation = new JsonWriteableInstallationSettings(installationFile);
            Assert.Equal('Y', new WinClientOptions(new[] { "--driveLetter", "1" }, installation).DriveLetter);
            Assert.Equal('E', new WinClientOptions(new[] { "--driveLetter", "E" }, installation).DriveLetter);
            AppSettings.UserDriveLetter = null;
            installation.Reset();
            Assert.Equal('W', new WinClientOptions(new[] { "--driveLetter", "A" }, new JsonWriteableInstallationSettings(installationFile)).DriveLetter);
        }

        [Fact]
        public void TheUpdateOfTheAppcastLocationIsDownloadedCheckedAndMarkedDownloaded()
        {
            string installer = Path.Combine(folder, "published.msi");
            File.WriteAllText(installer, "the installer");
            string signature = DsaSignatureValidator.CalculateSha256Hash(installer);
            string version = "99.0.0." + new Random().Next(1, 60000);
            AutoUpdateSingleton update = Updater(Appcast(version, new Uri(installer).AbsoluteUri, signature));

            Assert.True(update.CheckForUpdate());
            Assert.Equal(version, update.UpdateVersion);
            Assert.True(update.DownloadUpdate());
            string updateDir = Path.Combine(WinClientConstants.INSTALL_DATA_PATH, version);
            Assert.Equal("the installer", File.ReadAllText(Path.Combine(updateDir, "installer.msi")));
            Assert.True(File.Exists(Path.Combine(updateDir, WinClientConstants.AUTOUPDATE_INSTALLER_DOWNLOADED_SENTINEL)));
            Assert.False(File.Exists(Path.Combine(updateDir, WinClientConstants.AUTOUPDATE_INSTALLER_DOINSTALL_SENTINEL)));
            Directory.Delete(updateDir, true);

            // A tampered installer: no sentinel
            File.WriteAllText(installer, "a tampered installer");
            update = Updater(Appcast(version, new Uri(installer).AbsoluteUri, signature));
            Assert.True(update.CheckForUpdate());
            Assert.False(update.DownloadUpdate());
            Assert.False(File.Exists(Path.Combine(updateDir, WinClientConstants.AUTOUPDATE_INSTALLER_DOWNLOADED_SENTINEL)));
            if (Directory.Exists(updateDir)) Directory.Delete(updateDir, true);
        }

        private AutoUpdateSingleton Updater(string appcast)
        {
            var options = new WinClientOptions(new[] { "--updateAppcastLocation", appcast },
                new JsonWriteableInstallationSettings(installationFile));
            AutoUpdateSingleton update = AutoUpdateSingleton.Instance;
            update.UpdateLocation = new Uri(options.UpdateAppcastLocation);
            update.BlockAutoUpdate = options.BlockAutoUpdate.GetValueOrDefault();
            update.MetricsReporterInstance = new MetricsReporter("Tests", "1.0", "os", "4.8", SystemType.PC, new NullRecorder());
            return update;
        }

        private string Appcast(string version, string url, string signature)
        {
            string path = Path.Combine(folder, "Updates-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(path, "<rss><channel><title>WorkDrive</title><stage name=\"prod\">"
                + $"<item title=\"WorkDrive {version}\" criticalVersion=\"false\"><enclosure url=\"{url}\" version=\"{version}\""
                + $" dsaSignature=\"{signature}\" type=\"application/octet-stream\" /></item></stage></channel></rss>");
            return new Uri(path).AbsoluteUri;
        }
    }
}
