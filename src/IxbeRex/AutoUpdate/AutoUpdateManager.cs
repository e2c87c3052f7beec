/*
 * Finds a newer installer in an appcast feed, downloads it into a folder named after its version,
 * and checks it before handing it to the caller. The main entry point runs three phases in order
 * (parse, download, validate), each wrapped by Functions.RunSafely and timed by
 * MetricsUtils.Instrument under a single "CheckForUpdate" report. ParseAppcast picks the most
 * specific newer item for this client, and DownloadUpdate is the default downloader with retries.
 * The caller gets back an AutoUpdateResult whose DestinationPath points at the installer, or false
 * and null if any phase fails.
 */
using System;
using System.Linq;
using IxbeRex.AutoUpdate.Appcast;
using log4net;
using System.Net;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using IxbeRex.Util;
using IxbeRex.Exceptions;
using IxbeRex.Metrics;

namespace IxbeRex.AutoUpdate {
    public static class AutoUpdateManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(AutoUpdateManager));

        private const int AUTOUPDATE_DOWNLOAD_RETRIES_MAX = 3;
        private const int AUTOUPDATE_BASE_EXPONENTIAL_RETRY_WAIT_MS = 500;

        /// <summary>
        /// Shared by every download: the predicate accepts any exception as retryable, with at most
        /// 3 retries and a 500 ms base wait for exponential backoff.
        /// </summary>
        private static readonly RetryStrategy RETRY = new RetryStrategy(ex => true, AUTOUPDATE_DOWNLOAD_RETRIES_MAX, AUTOUPDATE_BASE_EXPONENTIAL_RETRY_WAIT_MS);

        /// <summary>
        /// Convenience overload that plugs in DownloadUpdate as the downloader, so the installer is
        /// fetched over HTTP with the shared retry policy.
        /// </summary>
        public static bool CheckForUpdatesDownloadAndValidate(Uri appcastLocation, String localWorkingDir,
                                                    String installerName, AutoUpdateParams autoUpdateParams,
                                                    Action<AutoUpdateResult> InstallerValidator,
                                                    IMetricsReporter metricsReporter,
                                                    out AutoUpdateResult autoUpdateResult)
        {
            return CheckForUpdatesDownloadAndValidate(appcastLocation, localWorkingDir, installerName, autoUpdateParams, r =>
            {
                DownloadUpdate(r.DownloadUrl, r.UpdateVersion, r.DestinationPath);
            }, InstallerValidator, metricsReporter, out autoUpdateResult);
        }

        /// <summary>
        /// The downloader and validator both receive the same AutoUpdateResult and signal failure
        /// by throwing. The downloader must write the file to DestinationPath, which is set before
        /// it runs. Returns true only when all three phases succeed; otherwise the out value is
        /// null.
        /// </summary>
        public static bool CheckForUpdatesDownloadAndValidate(Uri appcastLocation, String localWorkingDir,
                                                              String installerName, AutoUpdateParams autoUpdateParams,
                                                              Action<AutoUpdateResult> Downloader,
                                                              Action<AutoUpdateResult> InstallerValidator,
                                                              IMetricsReporter metricsReporter,
                                                              out AutoUpdateResult autoUpdateResult)
        {
            LOG.Info(String.Format("Checking for updates from update location: '{0}'", appcastLocation));
            // One report spans all three phases, and each phase is recorded under its own name
            // ("parseAppcast", "download", "InstallerValidation").
            MetricsReport metricsReport = metricsReporter.CreateReport("CheckForUpdate");
            AutoUpdateResult updateResult =  null;
            //Parse  Appcast
            Optional<bool> result = Functions.RunSafely(() => {
                return MetricsUtils.Instrument(metricsReport, "parseAppcast", () =>
                {
                    // The out value is written into the captured local updateResult, which the
                    // later phases read; it stays null when parsing fails or finds nothing.
                    return ParseAppcast(appcastLocation, autoUpdateParams, out updateResult);
                }, false);
                }, Optional.Of("failure while checking for updates"), true);
            

            // Covers both "no newer version" (ParseAppcast returned false) and a thrown error,
            // such as an unreachable feed or a malformed version string.
            if (!result.ValueOrDefault()) {
                autoUpdateResult = null;
                return false;
            }
            LOG.Info("New version detected when checking for updates: '" + updateResult.ToString() + "'");

            // Each version gets its own folder: localWorkingDir "C:\work", version "2.1.0" and
            // installerName "setup.exe" give "C:\work\2.1.0\setup.exe".
            string updateDir = Path.Combine(localWorkingDir, updateResult.UpdateVersion);
            updateResult.DestinationPath = Path.Combine(updateDir, installerName);

            //Download
            Optional<bool> downloadResult = Functions.RunSafely(() => {
                return MetricsUtils.Instrument(metricsReport, "download", () =>
                    {
                        // Downloader exceptions are the failure signal; returning normally counts
                        // as success.
                        Downloader(updateResult);
                        return true;
                    }, false);
                }, Optional.Of("failure while downloading update, version='" + updateResult.UpdateVersion + "'"), true);

            if (!downloadResult.ValueOrDefault()) {
                autoUpdateResult = null;
                return false;
            }
            

            //Validate
            Optional<bool> validationResult = Functions.RunSafely(() =>
            {
                return MetricsUtils.Instrument(metricsReport, "InstallerValidation", () =>
                {
                    // The validator rejects the installer by throwing, for example
                    // DsaSignatureValidator when the hash does not match.
                    InstallerValidator(updateResult);
                    return true;
                }, false);
                }, Optional.Of("failure while validating update, version='" + updateResult.UpdateVersion + "'"), true);
            

            // A rejected installer is not kept: the whole version folder is removed recursively,
            // and errors during the removal are contained by RunSafely so the method still returns
            // false.
            if (!validationResult.ValueOrDefault()) {
                Functions.RunSafely(() =>
                {
                    System.IO.Directory.Delete(updateDir, true);
                }, true);

                autoUpdateResult = null;
                return false;
            }

            autoUpdateResult = updateResult;
            return true;
        }
        /// <summary>
        /// Parses appcast and checks if current version is higher than then the update version from appcast
        /// </summary>
        public static bool ParseAppcast(Uri appcastLocation, AutoUpdateParams autoUpdateParams,
                                                    out AutoUpdateResult autoUpdateResult)
        {
            // Set first so every early return leaves the out value null.
            autoUpdateResult = null;
            bool receivedUpdate = false;
            // The URI is passed as a string, so XmlReader resolves it itself, whether it is a file
            // path or a web address.
            using (XmlReader reader = XmlReader.Create(appcastLocation.ToString()))
            {
                //Parsing Appcast
                rss data = (rss)new XmlSerializer(typeof(rss)).Deserialize(reader);
                // Only the stage whose name equals the build type's Description() is considered;
                // if the feed has no such stage the method reports no update.
                var channel = data.channel.stage.FirstOrDefault(stage => stage.name == autoUpdateParams.BuildType.Description());

                if (channel == null) {
                    return false;
                }

                var items = channel.item;
                // Holds the rank of the item currently chosen. Ranks are bit weights, so a client
                // match (8) always beats any mix of the lower ones: user, org and region together
                // only reach 4+2+1=7.
                int rankOfCanaryConfigInOsConfig = 0; // 0 = generic, otherwise sum of matches: 8=client, 4=user, 2=org, 1=region
                
                foreach (var item in items)
                {
                    //skip items without enclosure or not newer than the current version
                    if (item.enclosure != null &&
                        new Version(item.enclosure.version) > autoUpdateParams.CurrentVersion)
                    {
                        int rankOfConfig = 0;//0 = no environment preference => will be used only if no specific environment is matched
                        // Items are considered only when their criticalVersion equals the caller's
                        // BlockAutoUpdate flag; all others are skipped whatever their version.
                        if (autoUpdateParams.BlockAutoUpdate == item.criticalVersion)
                        {
                            // A generic item (no targeting fields) is taken only while no targeted
                            // item has matched. Among several generic items, the last newer one in
                            // the feed wins.
                            if (item.clientId == null && item.userId == null && item.orgHash == null && item.region == null)
                            {
                                //Always override as long the is no specific environment match
                                if (rankOfCanaryConfigInOsConfig == 0)
                                {
                                    autoUpdateResult = new AutoUpdateResult(item.enclosure.url, item.enclosure.version, item.enclosure.dsaSignature);
                                    receivedUpdate = true;
                                }
                            }
                            else {
                                //Ranked based on client-> user -> org -> region
                                if (item.clientId != null && item.clientId == autoUpdateParams.ClientId)
                                {
                                    // Each field adds its weight only on an exact match; a field
                                    // that is set but differs adds nothing and does not exclude
                                    // the item.
                                    rankOfConfig += 8;
                                }
                                if (item.userId != null && item.userId == autoUpdateParams.UserId) {
                                    rankOfConfig += 4;
                                }
                                if (item.orgHash != null && item.orgHash == autoUpdateParams.OrganizationIdHash) {
                                    rankOfConfig += 2;
                                }
                                if (item.region != null && item.region == autoUpdateParams.Region)
                                {
                                    rankOfConfig++;
                                }
                                //Overrides only if the env is more specific. The iem order in Appcast has no crictical impact.
                                if (rankOfConfig > rankOfCanaryConfigInOsConfig)
                                {
                                    // The comparison is strictly greater, so on a tie the first
                                    // item keeps its place. Example: client+region gives 9 and is
                                    // not replaced by a later user-only item (4). An item whose
                                    // targeting fields all fail to match ranks 0 and never
                                    // replaces anything, not even a generic choice.
                                    rankOfCanaryConfigInOsConfig = rankOfConfig;
                                    autoUpdateResult = new AutoUpdateResult(item.enclosure.url, item.enclosure.version, item.enclosure.dsaSignature);
                                    receivedUpdate = true;
                                }
                            }
                        }
                    }
                }
                // True when at least one item was chosen; autoUpdateResult then holds the last
                // choice.
                return receivedUpdate;
            }
        }

        public static void DownloadUpdate(String DownloadUrl, String UpdateVersion, String UpdateFileDest)
        {
            // The folder being cleared is the installer's parent, i.e. the per-version folder
            // built by the caller.
            var updateDir = Path.GetDirectoryName(UpdateFileDest);
            LOG.Info("Downloading update: version='" + UpdateVersion + "', updateDir='" + updateDir + "', name='" + Path.GetFileName(UpdateFileDest) + "'");
            // The whole lambda is retried, so each attempt starts again from an empty folder.
            RETRY.Call(() =>
            {
                // Incase of netwrok error calling DownloadFile API can lead to incomplete installer file. 
                // Clear directory before proceeding
                try
                {
                    // Removes a partial file left by an earlier failed attempt. A missing folder
                    // is expected on the first try; any other delete error is only logged and the
                    // attempt goes on.
                    System.IO.Directory.Delete(updateDir, true);
                }
                catch (System.IO.DirectoryNotFoundException) { }
                catch (Exception ex) {
                    LOG.Warn("Unable to delete existing update directory and contents, exception thrown", ex);
                }
                // Recreated because WebClient.DownloadFile does not create missing folders.
                System.IO.Directory.CreateDirectory(updateDir);
                using (WebClient client = new WebClient())
                {
                    // Bypasses any cached response so the file is downloaded fresh from the server
                    // every time.
                    client.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
                    // The User-Agent combines a fixed product token with Constants.VERSION.
                    client.Headers.Set(HttpRequestHeader.UserAgent, String.Format("{0}/{1}", "DranoRel", Constants.VERSION));
                    client.DownloadFile(DownloadUrl, UpdateFileDest);
                }
            }, OnRetriesExhaustedThrow.OriginalException);
        }
    }
}
