using IxbeRex;
using log4net;
using System;
using System.Collections.Generic;

namespace AlbeRix.AutoUpdate
{
    class AutoUpdateSingletonFactory
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(AutoUpdateSingletonFactory));

        /// <summary>
        /// In dev mode this returns null with updateFound false. Otherwise it configures the
        /// singleton and either installs an update at once or starts a background check.
        /// </summary>
        public static AutoUpdateSingleton CreateAndCheckForUpdates(WinClientOptions options, UpdateAvailableEventHandler updateAvailableEventHandler, UpdateCanceledEventHandler updateCanceledEventHandler, IxbeRex.Metrics.IMetricsReporter metricsReporter, out bool updateFound)
        {
            AutoUpdateSingleton autoUpdate = null;
            updateFound = false;

            // Only run the auto updater in non dev mode because it's only useful for the built MSI
            if (!options.IsDev)
            {
                autoUpdate = AutoUpdateSingleton.Instance;
                var discoveryClient = new RenvaLia.Discovery.DiscoveryClient("DranoRel");
                autoUpdate.UpdateAvailable += updateAvailableEventHandler;
                autoUpdate.UpdateCancelled += updateCanceledEventHandler;
                // The seconds count may exceed 59 and rolls over, e.g. 3600 gives one hour.
                autoUpdate.CheckInterval = new TimeSpan(0, 0, options.UpdateCheckIntervalSec);
                autoUpdate.MetricsReporterInstance = metricsReporter;
                LOG.Info("AutoUpdate: creating auto update singleton with check interval secs of " + autoUpdate.CheckInterval.TotalSeconds.ToString());

                try
                {
                    // If the site ID is available, set the organization ID (a hash of the siteID, to preserve customer privacy) for
                    // the auto update singleton. If site ID is not provided under options then default to any released bits.
                    if (!string.IsNullOrWhiteSpace(options.SiteId))
                    {
                        autoUpdate.Organization = IxbeRex.Util.Files.getHashSha256(options.SiteId);
                        // If this call throws, Organization is already set but Region is not. The
                        // catch below still lets the update proceed.
                        autoUpdate.Region = discoveryClient.GetOrganizationInfo(options.SiteId).Region.ToString();
                    }
                }
                catch (Exception ex)
                {
                    LOG.Warn("AutoUpdate: exception thrown when trying to set organization and region for auto update singleton", ex);
                    // This is not an error that should block AutoUpdate hence logging the error and proceeding to update
                }

                // This sits outside the try above, so a value that is not an absolute URI throws
                // out of this method.
                autoUpdate.UpdateLocation = new Uri(options.UpdateAppcastLocation);
                autoUpdate.CurrentStage = Constants.BUILD_TYPE.Description();
                // A null option counts as not blocked.
                autoUpdate.BlockAutoUpdate = options.BlockAutoUpdate.GetValueOrDefault();
                updateFound = autoUpdate.DownloadAndInstallUpdateIfAvailable();
                // The background check runs only when nothing was installed synchronously.
                if(!updateFound) autoUpdate.CheckForUpdateAsync();
            }
            return autoUpdate;
        }
    }
}
