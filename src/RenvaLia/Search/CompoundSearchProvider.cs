using System;
using System.Collections.Generic;
using IxbeRex.Metrics;
using log4net;
using RenvaLia.FeatureManager;
using RenvaLia.FeatureManager.FeatureFetcher;

namespace RenvaLia.Search
{
    /// <summary>
    /// Searches the storage provider; when it cannot be reached, and the offline search is on, searches the documents
    /// that the drive knows instead.
    /// </summary>
    public class CompoundSearchProvider : ISearchProvider
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(CompoundSearchProvider));

        private readonly ISearchProvider remoteSearchProvider;
        private readonly ISearchProvider localSearchProvider;
        private readonly IMetricsReporter metricsReporter;
        private readonly IFeatureManager featureManager;

        public CompoundSearchProvider(ISearchProvider remoteSearchProvider, ISearchProvider localSearchProvider,
            IMetricsReporter metricsReporter, IFeatureManager featureManager)
        {
            this.remoteSearchProvider = remoteSearchProvider;
            this.localSearchProvider = localSearchProvider;
            this.metricsReporter = metricsReporter;
            this.featureManager = featureManager;
        }

        public List<SearchFileMetadata> SearchFile(string query, LocationFilter locationFilter)
        {
            MetricsReport report = metricsReporter.CreateReport("Search");
            try
            {
                return MetricsUtils.Instrument(report, "remote", () => remoteSearchProvider.SearchFile(query, locationFilter));
            }
            catch (Exception e) when (featureManager.IsFeatureEnabled(FeatureName.OfflineSearch))
            {
                LOG.Warn("Unable to search the storage provider, searching offline", e);
                return MetricsUtils.Instrument(report, "local", () => localSearchProvider.SearchFile(query, locationFilter));
            }
        }
    }
}
