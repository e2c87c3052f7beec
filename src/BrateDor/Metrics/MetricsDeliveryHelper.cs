/*
 * Sends a buffer of metrics to a region-specific publish endpoint over HTTP, using a metrics token
 * fetched from a token endpoint. Deliver chooses the token under a lock on the instance. When the
 * requested region differs from AppSettings.Region, it fetches a fresh token with the persisted
 * access token and does not store it. Otherwise it reuses the persisted metrics token, refreshing
 * and persisting it through CryptoUserSettings when that token is missing, empty or expired. The
 * token is then fixed, and only the POST runs inside the retry strategy. Each HTTP call creates
 * and disposes its own HttpClient.
 */
using IxbeRex;
using IxbeRex.Metrics;
using IxbeRex.Models;
using IxbeRex.Settings;
using IxbeRex.Util;
using Amazon;
using RenvaLia.Models;
using RenvaLia.Settings;
using RenvaLia.FeatureManager;
using log4net;
using FeatureFetcher = RenvaLia.FeatureManager.FeatureFetcher;
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using Newtonsoft.Json;

namespace BrateDor.Metrics
{
    public class MetricsDeliveryHelper
    {
        private readonly ILog _logger;
        /// <summary>
        /// Wraps only the publish call; token fetching happens before it and is not retried.
        /// </summary>
        private readonly RetryStrategy _retryStrategy;
        /// <summary>
        /// Copied into every MetricModel that is posted.
        /// </summary>
        private readonly string _host;

        public MetricsDeliveryHelper(string host, RetryStrategy retryStrategy)
        {
            _host = host;
            _retryStrategy = retryStrategy;
            _logger = LogManager.GetLogger(typeof(MetricsDeliveryHelper));
        }

        public async Task Deliver(RegionEndpoint region, IList<Metric> buffer)
        {
            _logger.Info($"Feature {nameof(FeatureFetcher.FeatureName.UseMetricsDeliveryService)} is enabled, upload metrics to new metrics system");

            // Set inside the lock and captured by the retry lambda, so every retry attempt posts
            // with the same token.
            var metricsToken = string.Empty;

            // Thread-safe with lock.

            lock (this)
            {
                // Reading and writing the persisted secrets inside the lock stops concurrent
                // Deliver calls on this instance from refreshing and persisting the token at the
                // same time.
                var cryptoUserSettings = new CryptoUserSettings();
                var persistedAuthSetting = cryptoUserSettings.FetchMetricSecrets();
                if (AppSettings.Region != region.SystemName)
                {
                    // This means that the client has logged into multiple domains and 
                    // started uploading metrics for old/new client.
                    // Instead of using metrics token from metrics setting, we should use the token from the current domain and send metrics to the domain in metrics setting
                    _logger.Info($"Fetching new token to publish metrics for region {region.SystemName}; App settings region:{AppSettings.Region}");
                    // .Result blocks synchronously because C# does not allow await inside a lock
                    // statement. The token for a foreign region is not persisted, so each such
                    // call fetches again.
                    var tokenInfo = _RequestMetricsToken(persistedAuthSetting?.AccessToken, region).Result;
                    metricsToken = tokenInfo.Token;
                }
                else
                {
                    // Refresh when no record exists, the stored token is null or empty, or now is
                    // past its expiry; e.g. expiry 10:00 UTC and now 10:01 UTC triggers a fetch.
                    if (null == persistedAuthSetting || String.IsNullOrEmpty(persistedAuthSetting.MetricsToken) || DateTime.UtcNow > persistedAuthSetting.MetricsTokenExpirationDateTime)
                    {
                        _logger.Info($"Fetching new token to publish metrics for region {region.SystemName}");
                        var tokenInfo = _RequestMetricsToken(persistedAuthSetting?.AccessToken, region).Result;
                        if (null == persistedAuthSetting)
                        {
                            persistedAuthSetting = new PersistedAuthSecrets(tokenInfo.Token, tokenInfo.TokenExpirationUtc, null);
                        }
                        else
                        {
                            persistedAuthSetting.MetricsToken = tokenInfo.Token;
                            persistedAuthSetting.MetricsTokenExpirationDateTime = tokenInfo.TokenExpirationUtc;
                        }
                        // Persisting the refreshed token lets later calls for the same region
                        // reuse it until it expires.
                        cryptoUserSettings.PersistAuthSecrets(persistedAuthSetting);
                    }

                    metricsToken = persistedAuthSetting.MetricsToken;
                }
            }

            await _retryStrategy.Call(async () =>
            {
                _logger.Info($"Call service to publish metrics");
                // A new model is built on each attempt from the same buffer, with version fixed at
                // "1.0".
                await _PostMetrics(new MetricModel { Metrics = buffer, Version = "1.0", Host = _host }, metricsToken, region);
                _logger.Info("Metrics published successfully");
            }, OnRetriesExhaustedThrow.OriginalException);

        }

        /// <summary>
        /// Serializes the model to UTF-8 JSON and sends it in a POST with the security, user-agent
        /// and date headers to the endpoint chosen by region and build type.
        /// EnsureSuccessStatusCode throws on any non-success status, which is what lets the retry
        /// strategy see a rejected upload.
        /// </summary>
        private static async Task _PostMetrics(MetricModel model, string metricsToken, RegionEndpoint regionEndpoint)
        {
            using (HttpClient client = new HttpClient())
            {
                client.ConfigureAmazonSecurityHeader(metricsToken).ConfigureUserAgent().ConfigureAmazonDateHeader();

                var metricContent = JsonConvert.SerializeObject(model);
                using (var data = new StringContent(metricContent, Encoding.UTF8, "application/json"))
                {
                    var metricsPublishEndpoint = MetricsConstants.GetMetricsDeliverySystemMetricsPublishEndpoint(regionEndpoint, Constants.BUILD_TYPE);
                    using (var response = await client.PostAsync(metricsPublishEndpoint, data))
                    {
                        response.EnsureSuccessStatusCode();
                    }
                }
            }
        }


        /// <summary>
        /// Sends a GET with the access token as the security header and deserializes the response
        /// body into SecurityTokenInfo. The access token may be null when nothing was persisted,
        /// because callers pass it through ?. access.
        /// </summary>
        private static async Task<SecurityTokenInfo> _RequestMetricsToken(string accessToken, RegionEndpoint regionEndpoint)
        {
            using (HttpClient client = new HttpClient())
            {
                client.ConfigureAmazonSecurityHeader(accessToken).ConfigureUserAgent().ConfigureAmazonDateHeader();

                var getMetricsTokenEndpoint = MetricsConstants.GetMetricsDeliverySystemGetMetricsTokenEndpoint(regionEndpoint, Constants.BUILD_TYPE);
                using (var response = await client.GetAsync(getMetricsTokenEndpoint))
                {
                    var tokenResponse = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<SecurityTokenInfo>(tokenResponse);
                }
            }
        }
    }


}
