using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace RenvaLia.TempFiles.Config
{
    /// <summary>
    /// The temp-files config: the extensions of temporary files, and the processes whose temporary files
    /// (and folders) stay on this machine.
    /// </summary>
    public class TempFilesConfig
    {
        [JsonProperty("tempFileExtensions")]
        public List<string> TempFileExtensions { get; set; } = new List<string>();

        [JsonProperty("whitelistedProcesses")]
        public List<string> WhitelistedProcesses { get; set; } = new List<string>();

        /// <summary>The extensions, with their dot, in upper case.</summary>
        [JsonIgnore]
        public ISet<string> TempFileExtensionsSet => new HashSet<string>(TempFileExtensions.Select(e => e.ToUpperInvariant()));

        [JsonIgnore]
        public ISet<string> WhitelistedProcessesSet => new HashSet<string>(WhitelistedProcesses, StringComparer.OrdinalIgnoreCase);
    }

    public interface ITempFilesConfigFetcher : IDisposable
    {
        TempFilesConfig FetchTempFilesConfig();
    }

    public interface ITempFilesConfigManager : IDisposable
    {
        TempFilesConfig GetTempFilesConfig();
    }
}
