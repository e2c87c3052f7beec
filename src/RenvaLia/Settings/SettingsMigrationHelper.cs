/*
 * Moves settings that older builds kept as one-value files into AppSettings, deleting each file
 * once its value is stored. MigrateAllSettings runs five per-setting migrations in a fixed order.
 * Each one reads its file only if the file exists and holds non-blank text, and it logs rather
 * than throws when storing the value fails. The site id and clean-start migrations also write into
 * the shared Options instance. Both of those delete the legacy file unread when Options already
 * carries a value.
 */
using IxbeRex;
using IxbeRex.Settings;
using IxbeRex.Util;
using log4net;
using System;
using System.IO;

namespace RenvaLia.Settings
{
    /// <summary>
    /// Each migration is internal virtual and takes its file path as a parameter, so it can be
    /// pointed at another file or overridden on its own.
    /// </summary>
    public class SettingsMigrationHelper
    {
        // Legacy locations for cleanStart, userId, siteId
        private static readonly string legacyCleanStartFilePath = Path.Combine(Constants.APP_DATA_PATH, "clean-start");
        private static readonly string legacyUserIdFilePath = Path.Combine(Constants.APP_DATA_PATH, "user-id");
        private static readonly string legacySiteIdFilePath = Path.Combine(Constants.APP_DATA_PATH, "site-id");
        /// <summary>
        /// The favourite-sync and availability status files take their paths from Constants rather
        /// than from a name under APP_DATA_PATH.
        /// </summary>
        private static readonly string legacyFavSyncFilePath = Constants.SYNC_FAVS_STATUS_PATH;
        private static readonly string legacyOnlineStatusFilePath = Constants.AVAILABILITY_STATUS_PATH;
        private static readonly ILog LOG = LogManager.GetLogger(typeof(SettingsMigrationHelper));

        /// <summary>
        /// This instance is shared with the caller. MigrateSiteId and MigrateCleanStartStatus both
        /// read it and overwrite it, so the caller sees their changes.
        /// </summary>
        private Options options;

        public SettingsMigrationHelper(Options options)
        {
            this.options = options;
        }

        public void MigrateAllSettings()
        {
            MigrateCleanStartStatus(legacyCleanStartFilePath);
            MigrateFavSyncStatus(legacyFavSyncFilePath);
            MigrateOnlineStatus(legacyOnlineStatusFilePath);
            MigrateSiteId(legacySiteIdFilePath);
            MigrateUserId(legacyUserIdFilePath);
        }

        internal virtual void MigrateUserId(string userIdFilePath)
        {
            if (File.Exists(userIdFilePath))
            {
                LOG.Info("Attempting to migrate UserId setting.");
                // ReadFile returns an optional. A missing value or whitespace-only text leaves
                // both the file and the setting untouched.
                var legacySetting = Files.ReadFile(userIdFilePath);
                if (legacySetting.HasValue && !string.IsNullOrWhiteSpace(legacySetting.Value))
                {
                    try
                    {
                        AppSettings.UserId = legacySetting.Value;
                        // The delete comes after the assignment. If setting UserId throws, the
                        // legacy file survives and a later call can retry the migration.
                        Files.TryDeleteFile(userIdFilePath);
                    }
                    catch (Exception e)
                    {
                        LOG.Error("Failed to migrate UserId setting.", e);
                    }
                }
            }
        }

        internal virtual void MigrateSiteId(string siteIdFilePath)
        {
            //Handle the case where an update drive is happening
            if (!string.IsNullOrWhiteSpace(options.SiteId) && File.Exists(siteIdFilePath))
            {
                Files.TryDeleteFile(siteIdFilePath);
                return;
            }
            else if (File.Exists(siteIdFilePath))
            {
                LOG.Info("Attempting to migrate SiteId setting.");
                var legacySetting = Files.ReadFile(siteIdFilePath);
                if (legacySetting.HasValue && !string.IsNullOrWhiteSpace(legacySetting.Value))
                {
                    try
                    {
                        // Options is written before AppSettings. If the AppSettings write throws,
                        // Options keeps the new id while the file stays in place for a retry.
                        options.SiteId = legacySetting.Value;
                        AppSettings.SiteId = legacySetting.Value;
                        Files.TryDeleteFile(siteIdFilePath);
                    }
                    catch (Exception e)
                    {
                        LOG.Error("Failed to migrate SiteId setting.", e);
                    }
                }
            }
        }

        internal virtual void MigrateFavSyncStatus(string favSyncStatusFilePath)
        {
            if (File.Exists(favSyncStatusFilePath))
            {
                LOG.Info("Attempting to migrate FavSyncStatus setting.");
                var legacySetting = Files.ReadFile(favSyncStatusFilePath);
                if (legacySetting.HasValue && !string.IsNullOrWhiteSpace(legacySetting.Value))
                {
                    try
                    {
                        var status = false;
                        // Text that does not parse, such as "yes", leaves status false. The
                        // setting is then stored as false and the file is still deleted.
                        bool.TryParse(legacySetting.Value, out status);
                        AppSettings.FavSyncStatus = status;
                        Files.TryDeleteFile(favSyncStatusFilePath);
                    }
                    catch (Exception e)
                    {
                        LOG.Error("Failed to migrate FavSyncStatus setting.", e);
                    }
                }
            }
        }

        internal virtual void MigrateOnlineStatus(string onlineStatusFilePath)
        {
            if (File.Exists(onlineStatusFilePath))
            {
                LOG.Info("Attempting to migrate OnlineStatus setting.");
                var legacySetting = Files.ReadFile(onlineStatusFilePath);
                if (legacySetting.HasValue && !string.IsNullOrWhiteSpace(legacySetting.Value))
                {
                    try
                    {
                        var status = false;
                        // This uses the same parse rule as FavSyncStatus: anything other than true
                        // or false, in any letter case, is stored as false.
                        bool.TryParse(legacySetting.Value, out status);
                        AppSettings.OnlineStatus = status;
                        Files.TryDeleteFile(onlineStatusFilePath);
                    }
                    catch (Exception e)
                    {
                        LOG.Error("Failed to migrate onlineStatus setting.", e);
                    }
                }
            }
        }

        internal virtual void MigrateCleanStartStatus(string cleanStartStatusFilePath)
        {
            //Handle the case on update drive should not do a clean start.
            if (options.CleanStart && File.Exists(cleanStartStatusFilePath))
            {
                Files.TryDeleteFile(cleanStartStatusFilePath);
                return;
            }
            else if (File.Exists(cleanStartStatusFilePath))
            {
                LOG.Info("Attempting to migrate CleanStart setting.");
                var legacySetting = Files.ReadFile(cleanStartStatusFilePath);
                if (legacySetting.HasValue && !string.IsNullOrWhiteSpace(legacySetting.Value))
                {
                    try
                    {
                        var status = false;
                        bool.TryParse(legacySetting.Value, out status);
                        // This branch is reached only when Options.CleanStart is false, so the
                        // assignment can only switch it on, for example when the file contains
                        // "True".
                        options.CleanStart = status;
                        AppSettings.CleanStart = status;
                        Files.TryDeleteFile(cleanStartStatusFilePath);
                    }
                    catch (Exception e)
                    {
                        LOG.Error("Failed to migrate CleanStart setting.", e);
                    }
                }
            }
        }
    }
}
