using System;
using IxbeRex.Util;
using log4net;

namespace RenvaLia.TempFiles.Config
{
    /// <summary>
    /// The temp-files config from the config service, fetched again once it is older than the caching
    /// duration; the embedded config while the service can't be reached.
    /// </summary>
    public class TempFilesConfigManager : ITempFilesConfigManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(TempFilesConfigManager));

        private readonly ITempFilesConfigFetcher fetcher;
        private readonly ITempFilesConfigFetcher fallbackFetcher;
        private readonly CachedEntity<TempFilesConfig> config;

        public TempFilesConfigManager(ITempFilesConfigFetcher fetcher, ITempFilesConfigFetcher fallbackFetcher,
            TimeSpan cachingDuration, ITimeProvider timeProvider)
        {
            this.fetcher = fetcher;
            this.fallbackFetcher = fallbackFetcher;
            config = new CachedEntity<TempFilesConfig>(cachingDuration, Fetch, timeProvider);
        }

        public TempFilesConfig GetTempFilesConfig()
        {
            return config.Value;
        }

        private TempFilesConfig Fetch(TempFilesConfig current)
        {
            try
            {
                return fetcher.FetchTempFilesConfig();
            }
            catch (Exception e)
            {
                LOG.Warn("Unable to fetch the temp files config, using the " + (current == null ? "embedded" : "last") + " one", e);
                return current ?? fallbackFetcher.FetchTempFilesConfig();
            }
        }

        public void Dispose()
        {
            fetcher.Dispose();
            fallbackFetcher.Dispose();
        }
    }
}
