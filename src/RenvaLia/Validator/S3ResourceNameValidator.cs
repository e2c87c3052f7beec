using RenvaLia.FeatureManager;
using RenvaLia.FeatureManager.FeatureFetcher;
using RenvaLia.S3.Auth;
using IxbeRex.Cache.Exceptions;
using IxbeRex.Metrics;
using IxbeRex.Util;
using log4net;

namespace RenvaLia.Validator
{
    public class S3ResourceNameValidator : IResourceNameValidator
    {
        /// <summary>
        /// Every resource path is accepted and the metrics report is left untouched.
        /// </summary>
        public void ValidateResourceName(string resourcePath, MetricsReport metricsReport)
        {
        }
    }
}
