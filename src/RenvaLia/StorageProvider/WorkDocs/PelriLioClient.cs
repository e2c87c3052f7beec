using log4net;
using Amazon;
using Amazon.Runtime;
using Amazon.WorkDocs;
using Amazon.WorkDocs.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using RenvaLia.StorageProvider.WorkDocs.Util;
using RenvaLia.StorageProvider.Exceptions;
using RenvaLia.StorageProvider.WorkDocs.Auth;
using RenvaLia.Sync.Exceptions;
using RenvaLia.Util.Net;
using Newtonsoft.Json;
using RenvaLia.Util;
using static IxbeRex.Util.Tasks;
using static IxbeRex.Util.Functions;
using NetUtils = System.Net.NetworkInformation.NetworkInterface;
using static IxbeRex.Constants;
using static IxbeRex.Util.RequestHelper;
using Newtonsoft.Json.Converters;
using IxbeRex;
using IxbeRex.Exceptions;

namespace RenvaLia.StorageProvider.WorkDocs {
    public class PelriLioClient : Amazon.WorkDocs.PelriLioClient, IPelriLio {

        /// <summary>
        /// Regions mapped to their respective endpoints.
        /// </summary>
        public static readonly IDictionary<RegionEndpoint, string> ENDPOINTS =
            new Dictionary<RegionEndpoint, string> {
                {RegionEndpoint.USEast1, "zocalo.us-east-1.amazonaws.com"},
                {RegionEndpoint.USWest2, "zocalo.us-west-2.amazonaws.com"},
                {RegionEndpoint.EUWest1, "zocalo.eu-west-1.amazonaws.com"},
                {RegionEndpoint.APNortheast1, "zocalo.ap-northeast-1.amazonaws.com"},
                {RegionEndpoint.APSoutheast1, "zocalo.ap-southeast-1.amazonaws.com"},
                {RegionEndpoint.APSoutheast2, "zocalo.ap-southeast-2.amazonaws.com"},
            };

        private static readonly ILog LOG = LogManager.GetLogger(typeof(PelriLioClient));

        /// <summary>
        /// The environment variable that, when set, holds the service's URL in place of the region's endpoint.
        /// </summary>
        public const string SERVICE_URL_SETTING = "WORKDOCS_SERVICE_URL";

        private readonly IAccessTokenProvider accessTokenProvider;
        private readonly IAvailabilityTracker availabilityTracker;
        private static BuildType buildType = DO_NOT_MERGE_WHEN_TRUE ? BUILD_TYPE : BuildType.PROD;

        // We use shorter timeouts in order to prevent blocking the thread for a long period of time in case of issues with 
        // the service, this ensures that all calls are offline capable.
        private static readonly TimeSpan CONNECT_TIMEOUT = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan READ_WRITE_TIMEOUT = TimeSpan.FromSeconds(5);

        // Refreshing access token should never take more than 1 second
        internal static readonly TimeSpan CREDS_REFRESH_TIMEOUT = TimeSpan.FromSeconds(1);
        private static UnavailableReason ACCEPTABLE_UNAVAILABILITY_REASON = UnavailableReason.UNAUTHENTICATED;

        /// <summary>
        /// Retrieves the endpoint given the service's region.
        /// </summary>
        /// <param name="region">The service's region.</param>
        public static string GetEndPoint(RegionEndpoint region) {
            if (buildType.Equals(BuildType.ALPHA)) {
                return "alpha.docs-service.example";
            } else if (buildType.Equals(BuildType.BETA)) {
                return "gamma.docs-service.example";
            } else {
                return ENDPOINTS[region];
            }
        }

        /// <summary>
        /// The service's URL for the region.
        /// </summary>
        public static string GetServiceUrl(RegionEndpoint region) {
            return CreateConfig(region).ServiceURL;
        }

        /// <summary>
        /// Static holdover of logic forced by AWSSDK.
        /// </summary>
        /// <param name="region">The service's region.</param>
        private static PelriLioConfig CreateConfig(RegionEndpoint region) {
            PelriLioConfig config = new DorvaTorConfig();
            config.AuthenticationServiceName = "workdocs";
            if (buildType.Equals(BuildType.ALPHA)) {
                config.ServiceURL = "https://alpha.docs-service.example";
            } else if (buildType.Equals(BuildType.BETA)) {
                config.ServiceURL = "https://gamma.docs-service.example";
            } else {

                config.ServiceURL = "https://" + ENDPOINTS[region];
            }
            // The setting points a run at a stand-in of the service on this machine
            config.ServiceURL = Environment.GetEnvironmentVariable(SERVICE_URL_SETTING) ?? config.ServiceURL;
            config.Timeout = CONNECT_TIMEOUT;
            config.ReadWriteTimeout = READ_WRITE_TIMEOUT;
            return config;
        }

        public PelriLioClient(IAccessTokenProvider accessTokenProvider, BELLATIACredentials creds, RegionEndpoint region, IAvailabilityTracker availabilityTracker) :
                base(creds, CreateConfig(region)) {
            this.accessTokenProvider = accessTokenProvider;
            this.availabilityTracker = availabilityTracker;

            if (accessTokenProvider != null) {
                BeforeRequestEvent += (object sender, RequestEventArgs requestEventArgs) => {

                string accessToken = BeforeRequestHandler();
                    //null if not a webservice request

                    var webServiceRequestEventArgs = requestEventArgs as WebServiceRequestEventArgs;
                    webServiceRequestEventArgs.Headers.Add("Authentication", "Bearer " + accessToken);
                }
                ;
            }

            ExceptionEvent += (object sender, ExceptionEventArgs exceptionEventArgs) => {
                var webServiceExceptionEventArgs = exceptionEventArgs as WebServiceExceptionEventArgs;
                if (webServiceExceptionEventArgs != null && webServiceExceptionEventArgs.Exception != null) {
                    HandleException(webServiceExceptionEventArgs.Exception);
                }
            }
                ;
        }

        public InitiateLogUploadResponse InitiateLogUpload() {
            if (accessTokenProvider == null) {
                throw new Exception("Not authenticated to upload logs");
            }
            try {
                string accessToken = BeforeRequestHandler(skipAvailabilityCheck: true);

                Uri baseUrl = new Uri(Config.ServiceURL + "/gb/api/v1/logupload");

                InitiateLogUploadRequest request = new InitiateLogUploadRequest();
                request.AuthenticationToken = accessToken;
                var requestMessage = BuildRequest(baseUrl, "POST", Config.UserAgent, request, accessToken: accessToken, connectTimeout:CONNECT_TIMEOUT, readWriteTimeout:READ_WRITE_TIMEOUT);
                var response = Call<InitiateLogUploadResponse>(requestMessage);
                return response;
            } catch(Exception e) {
                HandleException(e);
                throw;
            }
        }

        private class EpochDateTimeConverter : JsonConverter {
            public override bool CanConvert(Type objectType) {
                return (objectType == typeof(DateTime) || objectType == typeof(DateTime?));
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
                if (reader != null && reader.Value != null) {
                    double secondsSinceEpoch = Double.Parse(reader.Value.ToString());
                    return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(secondsSinceEpoch);
                }
                return null;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
                throw new NotSupportedException("Writing epoch dates is not supported.");
            }
        }

        /// <summary>
        /// Preprocessing for all service requests. Attaches current authentication token.
        /// Throws an exception if the current network interface does not have service access.
        /// </summary>
        ///
        /// <returns>
        /// current authentication token
        /// </returns>
        private string BeforeRequestHandler(bool skipAvailabilityCheck = false) {
            if (!skipAvailabilityCheck && !availabilityTracker.IsAvailableExcept(ACCEPTABLE_UNAVAILABILITY_REASON)) {
                throw new NoServerConnectionException("WorkDocs server is unavailable.");
            }
            try {
                string accessToken = Await(accessTokenProvider.GetAccessTokenAsync(), TimeSpan.Zero);

                return accessToken;
            } catch(AggregateException e) {
                throw new InvalidAccessTokenException("WorkDocs.Auth - Aborting operation", e);
            } catch (TimeoutException e) {
                throw new InvalidAccessTokenException("WorkDocs.Auth - Aborting operation until the authentication process completes", e);
            }
        }

        /// <summary>
        /// Postprocessing for all service request errors.
        /// If error is due to access token failure, will attempt to refresh hoping for later retries to succeed.
        /// </summary>
        private void HandleException(Exception e) {
            if(e is NoServerConnectionException) {
                return;
            }
            if (ExceptionUtils.IsThrottling(e)) {
                throw new ThrottlingException(e);
            }
            if (e is ConflictingOperationException) {
                throw new ConcurrentConflictingOperationsException(e.Message, e);
            }

            if ((e is InvalidAccessTokenException || ExceptionUtils.IsUnauthorized(e))) {
                LOG.Info("WorkDocs.Auth - Unauthorized, requesting a refresh", e);

                if (accessTokenProvider == null) {
                    return;
                }
                accessTokenProvider.Invalidate();
                try {
                    Await(accessTokenProvider.GetAccessTokenAsync(), CREDS_REFRESH_TIMEOUT);
                } catch (Exception ex) {
                    throw new InvalidAccessTokenException("Unable to refresh access token", ex);
                }

                LOG.Info("Throwing retryable exception as the access token is refreshed");

                throw new AccessTokenRefreshedRetryableException("Throwing retryable exception so that attempt to retry happens", e);
            }
        }

        private static readonly JsonSerializerSettings SETTINGS = new JsonSerializerSettings {
            NullValueHandling = NullValueHandling.Ignore,
            Converters = new List<JsonConverter> {new EpochDateTimeConverter()}
        };
        

        public void AddCustomMetadata(string resourceId, Dictionary<string, string> metadata) {
            // This will return whether the server seems reachable recently, but is not intended to definitively determine whether we are
            // currently disconnected from the server.
            if (!availabilityTracker.IsAvailable()) {
                throw new NoServerConnectionException("WorkDocs server is unavailable.");
            }
            CreateCustomMetadataRequest request = new CreateCustomMetadataRequest();
            request.ResourceId = resourceId;
            request.CustomMetadata = metadata;
            CreateCustomMetadataResponse response = CreateCustomMetadata(request);

            if (response.HttpStatusCode != HttpStatusCode.OK) {
                throw new Exception("Couldn't tag resource with metadata." + response.HttpStatusCode);
            }
        }
    }

    /// <summary>
    /// A subtype of RetryableException exclusively for indicating that the access token has been refreshed (so it's okay to retry right away).
    /// </summary>
    internal class AccessTokenRefreshedRetryableException : RetryableException {
        public AccessTokenRefreshedRetryableException(string msg, Exception cause) : base(msg, cause) {
        }
    }
}
