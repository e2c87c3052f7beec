/*
 * Sends batches of metrics to a monitoring service. Each batch is grouped by region, and every
 * metric is sent twice, once with its own client and once with client "ALL". When the
 * UseMetricsDeliveryService feature is on, a group goes to MetricsDeliveryHelper. Otherwise it is
 * serialized to JSON, gzipped, signed with SigV4 and posted to the region's MWS endpoint; if that
 * fails, credentials are generated again and the upload is retried under the retry strategy, and a
 * final failure is logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Amazon;
using Amazon.Runtime;
using RenvaLia;
using RenvaLia.FeatureManager;
using BrateDor.Metrics;
using IxbeRex;
using IxbeRex.DriveCredentialManager;
using IxbeRex.Exceptions;
using IxbeRex.Settings;
using IxbeRex.Util;
using log4net;
using FeatureFetcher = RenvaLia.FeatureManager.FeatureFetcher;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace IxbeRex.Metrics
{
    public class MWSRecorder : IRecorder
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(MWSRecorder));

        /// <summary>
        /// Only WebException and RetryableException are treated as worth retrying.
        /// </summary>
        private static readonly Util.RetryStrategy DEFAULT_RETRY_STRATEGY = new Util.RetryStrategy(
            Util.RetryDeciders.ForTypes(typeof(WebException), typeof(RetryableException)), 1, 100);

        private readonly MetricsDeliveryHelper _metricsDeliveryHelper;

        private const string HTTP_PROTOCOL = "https";
        private const string HTTP_METHOD = "POST";
        private const string SERVICE_NAME = "monitor-api";
        private ICredentialManager credentialManager;
        /// <summary>
        /// Guards setting the region and reading credentials together, because one credential
        /// manager serves every region.
        /// </summary>
        private readonly object credentialsLock = new object();
        private readonly string host;
        private readonly RetryStrategy retryStrategy;

        public MWSRecorder(string host) : this(host, DEFAULT_RETRY_STRATEGY)
        {
        }

        public MWSRecorder(string host, RetryStrategy retryStrategy)
        {
            this.host = host;
            this.retryStrategy = retryStrategy;
            credentialManager = new CredentialManager();
            _metricsDeliveryHelper = new MetricsDeliveryHelper(host, retryStrategy);
        }

        public void Record(IList<Metric> buffer)
        {
            // The count is doubled because AddMetric adds an "ALL" copy of each metric: 10
            // buffered metrics are logged as 20.
            LOG.Info(string.Format("Recording {0} metrics ...", 2 * buffer.Count));
            foreach (KeyValuePair<RegionEndpoint, IList<Metric>> entry in Collate(buffer))
            {
                SendRequest(entry.Key, entry.Value);
            }
        }

        public void Record(MetricsCircularBuffer.MetricsBlock block)
        {
            LOG.Info(string.Format("Recording {0} metrics ...", 2 * block.Count));
            foreach (KeyValuePair<RegionEndpoint, IList<Metric>> entry in Collate(block))
            {
                SendRequest(entry.Key, entry.Value);
            }
        }

        private static IDictionary<RegionEndpoint, IList<Metric>> Collate(IList<Metric> buffer)
        {
            IDictionary<RegionEndpoint, IList<Metric>> result = new Dictionary<RegionEndpoint, IList<Metric>>();
            foreach (Metric metric in buffer)
            {
                AddMetric(result, metric);
            }
            return result;
        }

        private static IDictionary<RegionEndpoint, IList<Metric>> Collate(MetricsCircularBuffer.MetricsBlock block)
        {
            IDictionary<RegionEndpoint, IList<Metric>> result = new Dictionary<RegionEndpoint, IList<Metric>>();
            block.ForEach((metric) => { AddMetric(result, metric); });
            return result;
        }

        private static void AddMetric(IDictionary<RegionEndpoint, IList<Metric>> result, Metric metric)
        {
            // Worked out for each metric: AppSettings.Region, when set, replaces
            // MetricsConstants.DefaultMwsRegion.
            var defaultRegionEndpoint = MetricsConstants.DefaultMwsRegion;
            if (!string.IsNullOrEmpty(AppSettings.Region))
            {
                defaultRegionEndpoint = RegionEndpoint.GetBySystemName(AppSettings.Region);
            }

            // A region set on the metric itself takes precedence over the default.
            RegionEndpoint regionEndpoint = metric.Dimensions.Region.ValueOrDefault(defaultRegionEndpoint);

            IList<Metric> metrics;
            if (!result.TryGetValue(regionEndpoint, out metrics))
            {
                result[regionEndpoint] = metrics = new List<Metric>();
            }
            metrics.Add(metric);
            // The copy keeps the name, value, unit, timestamp and merged properties, and only
            // replaces the client with "ALL".
            metrics.Add(new Metric(metric, "ALL"));
        }

        protected virtual void SendRequest(RegionEndpoint region, IList<Metric> buffer)
        {
            // With no FeatureManager the MWS path is used. Wait stops waiting after 30 seconds
            // without cancelling the delivery, and an exception from Deliver comes back wrapped in
            // an AggregateException.
            if (Constants.FeatureManager!=null && Constants.FeatureManager.IsFeatureEnabled(FeatureFetcher.FeatureName.UseMetricsDeliveryService))
                Task.Run(async () => { await _metricsDeliveryHelper.Deliver(region, buffer); }).Wait(TimeSpan.FromSeconds(30));
            else PublishToMws(region, buffer);
        }

        private void PublishToMws(RegionEndpoint region, IList<Metric> buffer)
        {
            LOG.Info(string.Format("Feature {0} is disabled, upload metrics to MWS", FeatureFetcher.FeatureName.UseMetricsDeliveryService));
            // The host string also serves as the report's partition id.
            var reports = new List<MetricReport> {new MetricReport(host, buffer)};
            IDictionary<string, List<MetricReport>> serialized = new Dictionary<string, List<MetricReport>>();
            serialized.Add("MetricReports", reports);
            byte[] bodyBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(serialized, SERIALIZER_SETTINGS));

            using (MemoryStream outStream = new MemoryStream())
            {
                // The GZipStream has to be disposed before ToArray, because disposing writes its
                // final block; reading earlier would give a truncated archive.
                using (GZipStream gZipStream = new GZipStream(outStream, CompressionMode.Compress))
                {
                    gZipStream.Write(bodyBytes, 0, bodyBytes.Length);
                }
                bodyBytes = outStream.ToArray();
            }

            string bodyHash;
            using (SHA256 crypto = SHA256.Create())
            {
                // The hash is taken over the compressed bytes, since those are what is sent, and
                // is written as lowercase hex with no dashes for the signer.
                bodyHash = BitConverter
                    .ToString(crypto.ComputeHash(bodyBytes))
                    .Replace("-", string.Empty).ToLowerInvariant();
            }

            Dictionary<string, string> headers = new Dictionary<string, string>
            {
                {"Content-Type", "application/x-gzip"}
            };

            Dictionary<string, string> queryParams = new Dictionary<string, string>
            {
                {"Action", "PutMetricDataForAggregation"},
                {"Version", "2007-07-07"}
            };

            // An index lookup: a region with no entry in MwsEndpoints throws here, before the try
            // block, so the exception reaches the caller.
            var uri = new Uri(HTTP_PROTOCOL + "://" + MetricsConstants.MwsEndpoints[region] + "/?" +
                              SigV4Signer.GetParametersAsString(queryParams));
            try
            {
                // The first attempt asks for credentials with false, so it does not force a
                // refresh.
                _UploadMetricsToMwsPortal(bodyBytes, uri, queryParams, headers, bodyHash, region, false);
            }
            catch (Exception e)
            {
                LOG.Info("MWSService client upload data failed for the first time, suspected webclient expiry.", e);
                // Each retry first generates credentials again and passes true, so the upload asks
                // for the updated credentials.
                try
                {
                    // Retry
                    retryStrategy.Call(() =>
                    {
                        LOG.Info("MWSService client credential regeneration attempted.");
                        credentialManager.GenerateCredentials(true);
                        _UploadMetricsToMwsPortal(bodyBytes, uri, queryParams, headers, bodyHash, region, true);
                    }, OnRetriesExhaustedThrow.OriginalException);
                }
                catch (Exception ex)
                {
                    // Failure ends here: the exception is logged and these metrics are dropped.
                    LOG.Error("Unable to upload the metrics to MWS", ex);
                }

            }
        }

        /// <summary>
        /// Signs the request for the region being uploaded and posts the gzipped body once; any
        /// error from the web call is passed to the caller.
        /// </summary>
        private void _UploadMetricsToMwsPortal(byte[] bodyBytes, Uri uri, Dictionary<string, string> queryParams,
            Dictionary<string, string> headers, string bodyHash, RegionEndpoint region, bool credentialsUpdated)
        {
            ImmutableCredentials immutableCredentials = null;
            lock (credentialsLock)
            {
                credentialManager.CredentialManagerRegion = region;
                immutableCredentials = credentialManager.GetImmutableCredentials(credentialsUpdated);
            }

            string signature = SigV4Signer.SignRequest(uri, "", HTTP_METHOD, queryParams, headers,
                bodyHash, SERVICE_NAME, region.SystemName, immutableCredentials.AccessKey, immutableCredentials.SecretKey);
            using (WebClient webClient = new WebClient())
            {
                foreach (KeyValuePair<string, string> entry in headers)
                {
                    webClient.Headers.Add(entry.Key, entry.Value);
                }
                // Temporary credentials also need their session token sent as a header along with
                // the signature.
                if (immutableCredentials.UseToken)
                {
                    webClient.Headers.Add("x-amz-security-token", immutableCredentials.Token);
                }
                webClient.Headers.Add("Authorization", signature);
                webClient.UploadData(uri, HTTP_METHOD, bodyBytes);
            }
        }

        /// <summary>
        /// Leaves every Metric's Properties out of the MWS JSON, so only the dimension fields,
        /// name, value, unit and timestamp are sent.
        /// </summary>
        private class ShouldSerializeContractResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                // Don't serialize metrics properties
                var property = base.CreateProperty(member, memberSerialization);
                if (property.DeclaringType == typeof(Metric) && property.PropertyName == "Properties")
                {
                    property.ShouldSerialize = instance => false;
                }
                return property;
            }
        }

        private static readonly JsonSerializerSettings SERIALIZER_SETTINGS = new JsonSerializerSettings
        {
            ContractResolver = new ShouldSerializeContractResolver()
        };
    }
}
