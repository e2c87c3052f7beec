using System.IO;
using IxbeRex.Settings.Machine;
using Newtonsoft.Json;

namespace WinClientCommon.InstallationSettings
{
    /// <summary>
    /// The settings that the installer writes for all users of the machine, in a JSON file:
    /// <c>{ "SiteId": ..., "DriveLetter": ..., "BlockAutoUpdate": ... }</c>. A missing file means no settings.
    /// </summary>
    public class JsonWriteableInstallationSettings : IWriteableInstallationSettings
    {
        private readonly string path;
        private readonly Values values;

        public JsonWriteableInstallationSettings(string path)
        {
            this.path = path;
            values = File.Exists(path) ? JsonConvert.DeserializeObject<Values>(File.ReadAllText(path)) ?? new Values() : new Values();
        }

        public string SiteId
        {
            get { return values.SiteId; }
            set { values.SiteId = value; Save(); }
        }

        public string DriveLetter
        {
            get { return values.DriveLetter; }
            set { values.DriveLetter = value; Save(); }
        }

        public bool BlockAutoUpdate
        {
            get { return values.BlockAutoUpdate; }
            set { values.BlockAutoUpdate = value; Save(); }
        }

        public void Reset()
        {
            values.SiteId = null;
            values.DriveLetter = null;
            values.BlockAutoUpdate = false;
            File.Delete(path);
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(values, Formatting.Indented));
        }

        private class Values
        {
            public string SiteId { get; set; }
            public string DriveLetter { get; set; }
            public bool BlockAutoUpdate { get; set; }
        }
    }
}
