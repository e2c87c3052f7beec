/*
 * Keeps the user's drive settings in one in-memory DriveConfiguration loaded from a JSON file, and
 * writes the whole configuration back on every property change. The static constructor loads the
 * default settings path before any member is used. Each property then reads or writes one
 * UserSettings member by name through reflection, passing configurationLock to AppSettingsUtil. A
 * setter changes memory first and restores the old value if the save fails. Reset swaps in a fresh
 * configuration only after that configuration has been saved.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Reflection;

namespace IxbeRex.Settings
{
    public static class AppSettings
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(AppSettings));

        /// <summary>
        /// Every AppSettingsUtil lock call in this class shares this object, so reads, writes and
        /// Reset all use the same lock. Initialize does not take it.
        /// </summary>
        private static object configurationLock = new object();

        private static string settingsPath;

        /// <summary>
        /// Volatile so that any thread reading the field sees the instance that Initialize or Reset
        /// assigned last. Each accessor passes the field's current value in as the configuration to
        /// use.
        /// </summary>
        private static volatile DriveConfiguration config = null;

        /// <summary>
        /// Runs once, before the first member access. Every property therefore works on the file at
        /// the default settings path unless Initialize is called again with another path.
        /// </summary>
        static AppSettings()
        {
            Initialize(Constants.SETTINGS_FILE_PATH);
        }

        public static string UserId
        {
            set
            {
                _SetPropertyValue(nameof(UserId),
                    config, AppSettings.settingsPath, value);
            }
            get
            {
                // UserId, RootFolderId, Region, Salt and the token getters fall back to an empty
                // string, whereas SiteId falls back to null.
                return _GetPropertyValue(nameof(UserId),
                    config, string.Empty);
            }
        }

        public static string SiteId
        {
            set
            {
                _SetPropertyValue(nameof(SiteId),
                    config, AppSettings.settingsPath, value);
            }
            get
            {
                return _GetPropertyValue<string>(nameof(SiteId),
                    config, null);
            }
        }

        public static char? UserDriveLetter
        {
            set
            {
                _SetPropertyValue(nameof(UserDriveLetter),
                    config, AppSettings.settingsPath, value);
            }
            get
            {
                // Convert.ChangeType cannot convert to a nullable type, so this getter reads the
                // property directly under the lock, and a null result means no letter is stored.
                return AppSettingsUtil.GetWithLock(configurationLock, () =>
                {
                    return config.UserSettings.UserDriveLetter;
                });
            }
        }

        public static string RootFolderId
        {
            set
            {
                _SetPropertyValue(nameof(RootFolderId),
                    config, AppSettings.settingsPath, value);
            }
            get
            {
                return _GetPropertyValue(nameof(RootFolderId),
                    config, string.Empty);
            }
        }

        public static string Region
        {
            set
            {
                _SetPropertyValue(nameof(Region),
                    config, AppSettings.settingsPath, value);
            }
            get
            {
                return _GetPropertyValue(nameof(Region),
                    config, string.Empty);
            }
        }

        public static bool FavSyncStatus
        {
            set
            {
                _SetPropertyValue(nameof(FavSyncStatus),
                    config, AppSettings.settingsPath, value);
            }
            get
            {
                return _GetPropertyValue(nameof(FavSyncStatus),
                    config, false);
            }
        }

        public static bool OnlineStatus
        {
            set
            {
                _SetPropertyValue(nameof(OnlineStatus),
                    config, AppSettings.settingsPath, value);
            }
            get
            {
                // OnlineStatus is the only boolean here whose fallback is true. That fallback is
                // returned only if the property reads null or cannot be converted to bool.
                return _GetPropertyValue(nameof(OnlineStatus),
                    config, true);
            }
        }

        public static bool EnablePreview
        {
            set
            {
                _SetPropertyValue(nameof(EnablePreview),
                    config, AppSettings.settingsPath, value);
            }
            get
            {
                return _GetPropertyValue(nameof(EnablePreview),
                    config, false);
            }
        }

        public static bool CleanStart
        {
            set
            {
                _SetPropertyValue(nameof(CleanStart),
                    config, AppSettings.settingsPath, value);
            }
            get
            {
                return _GetPropertyValue(nameof(CleanStart),
                    config, false);
            }
        }

        public static bool EnableBackup
        {
            set
            {
                _SetPropertyValue(nameof(EnableBackup),
                    config, AppSettings.settingsPath, value);
            }
            get
            {
                return _GetPropertyValue(nameof(EnableBackup),
                    config, false);
            }
        }

        public static long UserAllocatedSpace
        {
            set
            {
                _SetPropertyValue(nameof(UserAllocatedSpace),
                    config, AppSettings.settingsPath, value);
            }
            get
            {
                return _GetPropertyValue(nameof(UserAllocatedSpace),
                    config, 0L);
            }
        }

        public static long UserUsedSpace
        {
            set
            {
                _SetPropertyValue(nameof(UserUsedSpace),
                    config, AppSettings.settingsPath, value);
            }
            get
            {
                return _GetPropertyValue(nameof(UserUsedSpace),
                    config, 0L);
            }
        }

        public static string RefreshToken
        {
            set
            {
                _SetPropertyValue(nameof(RefreshToken),
                    config, AppSettings.settingsPath, value);
            }
            get
            {
                return _GetPropertyValue(nameof(RefreshToken),
                    config, string.Empty);
            }
        }

        public static string AccessToken
        {
            set
            {
                _SetPropertyValue(nameof(AccessToken),
                    config, AppSettings.settingsPath, value);
            }
            get
            {
                return _GetPropertyValue(nameof(AccessToken),
                    config, string.Empty);
            }
        }

        public static string MetricsToken
        {
            set
            {
                _SetPropertyValue(nameof(MetricsToken),
                    config, AppSettings.settingsPath, value);
            }
            get
            {
                return _GetPropertyValue(nameof(MetricsToken),
                    config, string.Empty);
            }
        }

        public static DateTime MetricsTokenExpirationDateTime
        {
            set
            {
                _SetPropertyValue(nameof(MetricsTokenExpirationDateTime),
                    config, AppSettings.settingsPath, value);
            }
            get
            {
                // Both expiry getters fall back to DateTime.MinValue, so an unset expiry compares
                // as earlier than any real time.
                return _GetPropertyValue(nameof(MetricsTokenExpirationDateTime),
                    config, DateTime.MinValue);
            }
        }

        public static string Salt
        {
            set
            {
                _SetPropertyValue(nameof(Salt),
                    config, AppSettings.settingsPath, value);
            }
            get
            {
                return _GetPropertyValue(nameof(Salt),
                    config, string.Empty);
            }
        }

        public static DateTime AccessTokenExpiry
        {
            set
            {
                _SetPropertyValue(nameof(AccessTokenExpiry),
                    config, AppSettings.settingsPath, value);
            }
            get
            {
                return _GetPropertyValue(nameof(AccessTokenExpiry),
                    config, DateTime.MinValue);
            }
        }

        public static void Initialize(string path)
        {
            try
            {
                // The path is set before the file is read, so later saves go to this path even
                // when loading fails and defaults are used.
                AppSettings.settingsPath = path;
                // A missing or unreadable file, or malformed JSON, throws and is handled by the
                // catch. The JSON text "null" deserializes to null, which is why the check below
                // is needed. Either way, config is not null when this method returns.
                config = JsonConvert.DeserializeObject<DriveConfiguration>(File.ReadAllText(AppSettings.settingsPath));
                if (config == null)
                {
                    config = new DriveConfiguration();
                }
            }
            catch (Exception e)
            {
                LOG.Error("Error initializing CommonAppSettings from disk, will use default settings.", e);
                config = new DriveConfiguration();
            }
        }

        public static void Reset()
        {
            // An empty configuration is saved before it replaces config. If the save throws, the
            // exception is rethrown and the current settings stay in memory unchanged.
            AppSettingsUtil.SetWithLock(configurationLock, () =>
            {
                DriveConfiguration tempConfig = new DriveConfiguration();
                try
                {
                    AppSettingsUtil.Save(tempConfig, AppSettings.settingsPath);
                }
                catch (Exception)
                {
                    LOG.Error("Failed to save resetted config settings to disk.");
                    throw;
                }
                config = tempConfig;
            });
        }

        /// <summary>
        /// Looks up the property named propertyName on UserSettings and converts its value to T
        /// with Convert.ChangeType. A null value or an InvalidCastException keeps defaultValue; for
        /// example, a null RefreshToken reads as an empty string. Any other exception reaches the
        /// caller.
        /// </summary>
        private static T _GetPropertyValue<T>(string propertyName,
            DriveConfiguration driveConfiguration, T defaultValue)
        {
            T returnValue = defaultValue;

            AppSettingsUtil.SetWithLock(configurationLock, () =>
            {
                try
                {
                    var value = driveConfiguration.UserSettings.GetType()
                            .GetProperty(propertyName)
                            .GetValue(driveConfiguration.UserSettings);
                    if (value != null)
                    {
                        returnValue = (T)Convert.ChangeType(value, typeof(T));
                    }
                }
                catch (InvalidCastException)
                {
                    // Keep the default value.
                }
            });
            return returnValue;
        }

        /// <summary>
        /// Stores newValue on UserSettings by reflection, then saves the whole of
        /// AppSettings.config to appSettingsPath. If either step throws, the previous value is put
        /// back and the exception is rethrown, so a failed change leaves memory as it was.
        /// </summary>
        private static void _SetPropertyValue(string propertyName,
            DriveConfiguration driveConfiguration, string appSettingsPath, object newValue)
        {
            AppSettingsUtil.SetWithLock(configurationLock, () =>
            {
                PropertyInfo propertyInfo = driveConfiguration.UserSettings.GetType().GetProperty(propertyName);
                var oldValue = propertyInfo.GetValue(driveConfiguration.UserSettings);
                try
                {
                    propertyInfo.SetValue(driveConfiguration.UserSettings, newValue);
                    AppSettingsUtil.Save(AppSettings.config, appSettingsPath);
                }
                catch
                {
                    propertyInfo.SetValue(driveConfiguration.UserSettings, oldValue);
                    throw;
                }
            });
        }
    }
}
