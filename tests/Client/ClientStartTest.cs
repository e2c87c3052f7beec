using System;
using System.IO;
using IxbeRex;
using IxbeRex.AutoUpdate;
using IxbeRex.Cache;
using IxbeRex.Settings;
using IxbeRex.SystemProperties;
using RenvaLia;
using RenvaLia.StorageProvider;
using WinClientCommon;
using WinClientCommon.InstallationSettings;
using WorkDrive.Tests.StorageProvider;
using Xunit;

namespace WorkDrive.Tests.Client
{
    /// <summary>
    /// The parts of the drive client's start that need no WPF and live in Core: the options and the installation
    /// settings, the choice of the drive letter, and the choice of an update from an appcast.
    /// </summary>
    [Collection(StoreFixture.COLLECTION)]
    public class ClientStartTest : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "workdrive-client-" + Guid.NewGuid().ToString("N"));

        public ClientStartTest()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void TheDriveLetterMustBeAFreeLetterFromDToZ()
        {
            var validation = new DefaultDriveLetterValidation(() => new[] { 'C', 'w' });

            Assert.False(validation.IsDriveLetterAvailable('W'));
            Assert.False(validation.IsDriveLetterAvailable((char?)null));
            Assert.True(validation.IsDriveLetterAvailable('x'));
            Assert.True(validation.IsValidDriveLetter("D"));
            foreach (string invalid in new[] { "C", "A", "1", "WX", "", null })
            {
                Assert.False(validation.IsValidDriveLetter(invalid));
            }
            Assert.False(validation.IsDriveLetterAvailable('c'));
        }

        [Fact]
        public void TheCommandLineComesBeforeTheUserSettingsAndTheInstallationSettings()
        {
            AppSettings.Initialize(Path.Combine(folder, "settings.json"));
            string installationFile = Path.Combine(folder, "machine", Constants.INSTALLATION_SETTINGS_FILE_NAME);
            new JsonWriteableInstallationSettings(installationFile) { SiteId = "acme", DriveLetter = "X", BlockAutoUpdate = true };

            var installation = new JsonWriteableInstallationSettings(installationFile);
            Options options = Parse(new[] { "--useSqliteJournal", "--isDev", "--storageProvider", "S3", "--maxPathLength", "200" }, installation);
            Assert.Equal("X", installation.DriveLetter);
            Assert.Equal("acme", options.SiteId);
            Assert.True(options.BlockAutoUpdate);
            Assert.True(options.useSqliteJournal);
            Assert.True(options.IsDev);
            Assert.Equal(StorageProviderType.S3, options.StorageProvider);
            Assert.Equal(200u, options.MaxPathLength);
            Assert.Equal(WinClientConstants.MAX_FOLDER_PATH_LENGTH, options.MaxFolderPathLength);

            AppSettings.SiteId = "user-site";
            Assert.Equal("user-site", Parse(new string[0], installation).SiteId);
            Assert.Equal("cli-site", Parse(new[] { "--siteId", "cli-site" }, installation).SiteId);

            installation.Reset();
            Assert.False(File.Exists(installationFile));
            Assert.False(Parse(new string[0], new JsonWriteableInstallationSettings(installationFile)).BlockAutoUpdate.Value);
        }

        [Fact]
        public void AnUpdateIsANewerVersionOfTheBuildStageMatchingTheCriticalFlagAndTheMostSpecificTarget()
        {
            string appcast = Appcast(
                Item("1.0.0.5", "https://updates.example/old.msi"),
                Item("2.0.0.0", "https://updates.example/generic.msi"),
                Item("3.0.0.0", "https://updates.example/critical.msi", critical: true),
                Item("2.1.0.0", "https://updates.example/acme.msi", orgHash: "acme-hash"),
                Item("2.2.0.0", "https://updates.example/west.msi", region: "us-west-2"));
            var parameters = new AutoUpdateParams(SystemType.PC, BuildType.PROD, new Version(1, 0, 0, 9));

            Assert.True(AutoUpdateManager.ParseAppcast(new Uri(appcast), parameters, out AutoUpdateResult update));
            Assert.Equal("2.0.0.0", update.UpdateVersion);

            parameters.OrganizationIdHash = "acme-hash";
            parameters.Region = "us-west-2";
            Assert.True(AutoUpdateManager.ParseAppcast(new Uri(appcast), parameters, out update));
            Assert.Equal("https://updates.example/acme.msi", update.DownloadUrl);

            parameters.BlockAutoUpdate = true;
            Assert.True(AutoUpdateManager.ParseAppcast(new Uri(appcast), parameters, out update));
            Assert.Equal("3.0.0.0", update.UpdateVersion);

            Assert.False(AutoUpdateManager.ParseAppcast(new Uri(appcast),
                new AutoUpdateParams(SystemType.PC, BuildType.PROD, new Version(3, 0, 0, 0)) { BlockAutoUpdate = true }, out update));
            Assert.False(AutoUpdateManager.ParseAppcast(new Uri(appcast),
                new AutoUpdateParams(SystemType.PC, BuildType.BETA, new Version(1, 0)), out update));
        }

        private static Options Parse(string[] args, JsonWriteableInstallationSettings installation)
        {
            return new Options(args, installation, () => true, WinClientConstants.MAX_PATH_LENGTH,
                WinClientConstants.MAX_FOLDER_PATH_LENGTH, 255u, WinClientConstants.PATH_LENGTH_EVAL_TYPE);
        }

        /// <returns>the URL of an appcast file with the items in the stage "prod"</returns>
        private string Appcast(params string[] items)
        {
            string path = Path.Combine(folder, "Updates-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(path, "<rss><channel><title>WorkDrive</title><stage name=\"prod\">" + string.Concat(items)
                + "</stage></channel></rss>");
            return new Uri(path).AbsoluteUri;
        }

        private static string Item(string version, string url, bool critical = false, string orgHash = null, string region = null)
        {
            return $"<item title=\"WorkDrive {version}\" criticalVersion=\"{critical.ToString().ToLower()}\""
                + (region != null ? $" region=\"{region}\"" : "") + ">"
                + $"<enclosure url=\"{url}\" version=\"{version}\" dsaSignature=\"none\" type=\"application/octet-stream\" />"
                + (orgHash != null ? $"<orgHash>{orgHash}</orgHash>" : "") + "</item>";
        }
    }
}
