using System;
using System.IO;
using IxbeRex.Exceptions;
using Newtonsoft.Json;

namespace IxbeRex.Settings
{
    public static class AppSettingsUtil
    {
        public static T GetWithLock<T>(object configurationLock, Func<T> getter)
        {
            lock (configurationLock)
            {
                return getter();
            }
        }

        public static void SetWithLock(object configurationLock, Action setter)
        {
            lock (configurationLock)
            {
                setter();
            }
        }

        /// <summary>
        /// Writes the configuration as JSON: first to a temporary file, which then replaces the settings file.
        /// </summary>
        /// <exception cref="ErrorSavingSettingsException">the file could not be written; the cause tells why</exception>
        public static void Save(BaseConfiguration configuration, string path)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string tempPath = path + ".tmp";
                File.WriteAllText(tempPath, JsonConvert.SerializeObject(configuration, Formatting.Indented));
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(tempPath, path);
            }
            catch (Exception e)
            {
                throw new ErrorSavingSettingsException($"Unable to save the settings to '{path}'", e);
            }
        }
    }
}
