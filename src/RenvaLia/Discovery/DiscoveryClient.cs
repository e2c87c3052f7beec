/*
 * Resolves a registration code or an organization name into the settings a client needs to sign
 * in. GetRegistrationInfo splits a code of the form first+second, picks an S3 base endpoint by the
 * first part and reads a RegistrationInfo JSON document. GetOrganizationInfo reads an
 * organization's region JSON and turns it into an OrganizationInfo. Both requests are built by
 * RequestHelper and wrapped in the client's read retry strategy. OrganizationMetadataProvider
 * supplies the client ID and URLs for that region and organization, choosing its table entry by a
 * build type fixed once when that class is first used.
 */
using System;
using System.Collections.Generic;
using Amazon;
using IxbeRex;
using IxbeRex.Util;
using log4net;

namespace RenvaLia.Discovery
{
    public class DiscoveryClient : IDiscoveryClient
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(DiscoveryClient));
        private readonly string userAgent;
        private readonly RetryStrategy readRetryStrategy;

        /// <summary>
        /// Maps the first part of a registration code to the S3 base endpoint it is read from.
        /// Lookup uses the default case-sensitive string comparer, so a first part that differs
        /// from a key only in letter case falls back to S3Endpoint.
        /// </summary>
        private static IDictionary<string, string> RegistrationCodeEndpoints = new Dictionary<string, string>() {
			{"SLiad"  , "https://s3.amazonaws.com"},
			{"WSpdx"  , "https://s3.amazonaws.com"},
			{"wsdub"  , "https://s3-eu-west-1.amazonaws.com"},
			{"wssyd"  , "https://s3-ap-southeast-2.amazonaws.com"},
			{"wsnrt"  , "https://s3-ap-northeast-1.amazonaws.com"},
			{"wssin"  , "https://s3-ap-southeast-1.amazonaws.com"},
			{"wsfra"  , "https://s3-eu-central-1.amazonaws.com"},
		};
        
		private const string S3Endpoint = "https://s3.amazonaws.com";
		/// <summary>
		/// Base endpoint, first code part and second code part joined by slashes; for example,
		/// "abc+xyz" with an unlisted "abc" becomes S3Endpoint followed by /abc/xyz.
		/// </summary>
		private const string RegistrationCodeUrlFormat = "{0}/{1}/{2}";
        /// <summary>
        /// {0} is the organization name, placed in the host name.
        /// </summary>
        private const string OrgRegionUrlFormat = "https://{0}.awsapps.com/region.json";

        private const char RegistrationCodeDelimiter = '+';

        /// <summary>
        /// The public constructor uses the library's default read retry strategy, while the
        /// internal overload lets another strategy be injected.
        /// </summary>
        public DiscoveryClient(String userAgent) : this(userAgent, RetryStrategies.DEFAULT_READ_RETRY_STRATEGY)
        {
        }

        internal DiscoveryClient(String userAgent, RetryStrategy readRetryStrategy)
        {
            this.userAgent = userAgent;
            this.readRetryStrategy = readRetryStrategy;
        }

        /// <summary>
        /// Returns null, after logging, when the code does not split into exactly two parts;
        /// otherwise fetches and returns the deserialized registration document.
        /// </summary>
        public RegistrationInfo GetRegistrationInfo(String registrationCode)
        {
            // Null, empty and whitespace-only codes fail this Objects.Require check before any
            // splitting happens.
            Objects.Require(registrationCode, Objects.Not<string>(String.IsNullOrWhiteSpace));

            // Split keeps empty parts, so "+xyz" gives two parts with an empty first one and
            // passes the length check, while "a+b+c" gives three parts and returns null.
            var splitted = registrationCode.Split(RegistrationCodeDelimiter);
            if (splitted.Length != 2)
            {
                LOG.Info("RegistrationCode didn't split into two codes with a + delimiter: " + registrationCode);
                return null;
            }

            Objects.Require(splitted.Length, 2.Equals);

			// A known first part selects its regional endpoint from the table; any other value,
			// including an empty one, uses S3Endpoint.
			var registrationCodeBase = RegistrationCodeEndpoints.ContainsKey(splitted[0]) ? RegistrationCodeEndpoints[splitted[0]] : S3Endpoint;

            var url = new Uri(String.Format(RegistrationCodeUrlFormat, registrationCodeBase, splitted[0], splitted[1]));
            var webRequest = RequestHelper.BuildRequest(url, "GET", userAgent);

            // The lambda captures one prepared request object, so every attempt the retry strategy
            // makes passes that same object to RequestHelper.Call.
            var regInfo = readRetryStrategy.Call(() => RequestHelper.Call<RegistrationInfo>(webRequest));
            LOG.Debug("Got registration info: [" + regInfo.OrganizationName + ", " + regInfo.EndpointCode + "]");
            return regInfo;
        }

        /// <summary>
        /// Reads region.json for the organization and maps its region name to a RegionEndpoint with
        /// the SDK. It then derives the client ID from that region and the redirect URL from the
        /// organization name.
        /// </summary>
        public OrganizationInfo GetOrganizationInfo(string organizationName)
        {
            // Only null and empty names fail this check; a whitespace name goes on into the host
            // name.
            Objects.Require(organizationName, Objects.Not<string>(String.IsNullOrEmpty));

            var url = new Uri(String.Format(OrgRegionUrlFormat, organizationName));
            var webRequest = RequestHelper.BuildRequest(url, "GET", userAgent);

            var response = readRetryStrategy.Call(() => RequestHelper.Call<OrganizationRegion>(webRequest));
            var region = RegionEndpoint.GetBySystemName(response.Region);

            LOG.Debug("Get the region info for organization: [" + organizationName + ", " + region + "]");

            // Either derived value can be null when OrganizationMetadataProvider cannot resolve
            // it, because both of those getters log and return null on failure.
            return new OrganizationInfo(organizationName, region, OrganizationMetadataProvider.GetClientId(region), OrganizationMetadataProvider.GetRedirectUrl(organizationName));
        }
    }



    /// <summary>
    /// Deserialized body of the registration document; Newtonsoft attributes map the JSON names to
    /// fields, and the endpoint code key is all lower case.
    /// </summary>
    public class RegistrationInfo
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "organizationName")]
        public string OrganizationName;
        [Newtonsoft.Json.JsonProperty(PropertyName = "endpointcode")]
        public string EndpointCode;
    }

    /// <summary>
    /// Deserialized body of region.json; Region holds the system name that GetOrganizationInfo
    /// passes to RegionEndpoint.GetBySystemName.
    /// </summary>
    public class OrganizationRegion
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "region")]
        public string Region;
    }

    /// <summary>
    /// Result of an organization lookup with read-only fields. The public constructor stores all
    /// values as given, while the internal one derives ClientId and RedirectUrl through
    /// OrganizationMetadataProvider the same way GetOrganizationInfo does.
    /// </summary>
    public class OrganizationInfo
    {
        public readonly string OrganizationName;

        public readonly RegionEndpoint Region;
        public readonly string ClientId;
        public readonly string RedirectUrl;

        public OrganizationInfo(string organizationName, RegionEndpoint region, string clientId, string redirectUrl)
        {
            OrganizationName = organizationName;
            Region = region;
            ClientId = clientId;
            RedirectUrl = redirectUrl;
        }

        internal OrganizationInfo(string organizationName, RegionEndpoint region) : this(organizationName, region, OrganizationMetadataProvider.GetClientId(region), OrganizationMetadataProvider.GetRedirectUrl(organizationName))
        {
        }
    }

    /// <summary>
    /// Settings for one build type: two format templates whose {0} is the organization name, and a
    /// client ID for each region.
    /// </summary>
    public class WorkDocsEndpoint
    {
        public string RedirectUrls { get; }

        /// <summary>
        /// The login template uses {0} twice, so one organization name fills both the host and the
        /// sitename query value; for "acme" both positions become acme.
        /// </summary>
        public string LoginV2Urls { get; }

        public Dictionary<RegionEndpoint, string> ClientIds { get; }

        public WorkDocsEndpoint(string redirectUrls, string LoginV2Urls, Dictionary<RegionEndpoint, string> clientIds)
        {
            this.RedirectUrls = redirectUrls;
            this.LoginV2Urls = LoginV2Urls;
            this.ClientIds = clientIds;
        }
    }

    public static class OrganizationMetadataProvider
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(OrganizationMetadataProvider));
        /// <summary>
        /// Fixed once at type initialization: Constants.BUILD_TYPE when
        /// Constants.DO_NOT_MERGE_WHEN_TRUE is true, otherwise PROD.
        /// </summary>
        private static IxbeRex.BuildType buildType = IxbeRex.Constants.DO_NOT_MERGE_WHEN_TRUE ? Constants.BUILD_TYPE : BuildType.PROD;

        /// <summary>
        /// One WorkDocsEndpoint per build type. Each lists the same eight regions, so a region
        /// outside these has no client ID in any build.
        /// </summary>
        private static IDictionary<BuildType, WorkDocsEndpoint> clientEndPoints = new Dictionary<BuildType, WorkDocsEndpoint>()
        {
            {
                BuildType.ALPHA, new WorkDocsEndpoint("https://{0}.awsapps.com/gba/oauth2.html",
                    "https://{0}.awsapps.com/gba/loginv2-a/index.html#/checkAuth?sitename={0}&user_repository=ENTERPRISE_DIRECTORY&client_type=DRIVE&site_redirect_path=workdocs%2Foauth2.html",
                    new Dictionary<RegionEndpoint, string>()
                    {
                        { RegionEndpoint.USEast1, "YOUR_ALPHA_CLIENT_ID"},
                        { RegionEndpoint.USWest2, "YOUR_ALPHA_CLIENT_ID" },
                        { RegionEndpoint.APNortheast1, "YOUR_ALPHA_CLIENT_ID" },
                        { RegionEndpoint.APSoutheast1, "YOUR_ALPHA_CLIENT_ID" },
                        { RegionEndpoint.APSoutheast2, "YOUR_ALPHA_CLIENT_ID" },
                        { RegionEndpoint.USGovCloudWest1, "YOUR_ALPHA_CLIENT_ID" },
                        { RegionEndpoint.EUWest1, "YOUR_ALPHA_CLIENT_ID" },
                        { RegionEndpoint.EUCentral1, "YOUR_ALPHA_CLIENT_ID" }
                    }
                )
            },
            {
                BuildType.BETA, new WorkDocsEndpoint("https://{0}.awsapps.com/gbinternal/oauth2.html",
                    "https://{0}.awsapps.com/gbinternal/loginv2-internal/index.html#/checkAuth?sitename={0}&user_repository=ENTERPRISE_DIRECTORY&client_type=DRIVE&site_redirect_path=workdocs%2Foauth2.html",
                    new Dictionary<RegionEndpoint, string>()
                    {
                        { RegionEndpoint.USEast1, "YOUR_BETA_CLIENT_ID" },
                        { RegionEndpoint.USWest2, "YOUR_BETA_CLIENT_ID" },
                        { RegionEndpoint.APNortheast1, "YOUR_BETA_CLIENT_ID" },
                        { RegionEndpoint.APSoutheast1, "YOUR_BETA_CLIENT_ID" },
                        { RegionEndpoint.APSoutheast2, "YOUR_BETA_CLIENT_ID" },
                        { RegionEndpoint.USGovCloudWest1, "YOUR_BETA_CLIENT_ID" },
                        { RegionEndpoint.EUWest1, "YOUR_BETA_CLIENT_ID" },
                        { RegionEndpoint.EUCentral1, "YOUR_BETA_CLIENT_ID" }
                    }
                )
            },
            {
                BuildType.PROD, new WorkDocsEndpoint("https://{0}.awsapps.com/zocalo/oauth2.html",
                    "https://{0}.awsapps.com/workdocs/loginv2/index.html#/checkAuth?sitename={0}&user_repository=ENTERPRISE_DIRECTORY&client_type=DRIVE&site_redirect_path=workdocs%2Foauth2.html",
                    new Dictionary<RegionEndpoint, string>()
                    {
                        { RegionEndpoint.USEast1, "YOUR_PROD_US_EAST_1_CLIENT_ID" },
                        { RegionEndpoint.USWest2, "YOUR_PROD_US_WEST_2_CLIENT_ID" },
                        { RegionEndpoint.APNortheast1, "YOUR_PROD_AP_NORTHEAST_1_CLIENT_ID" },
                        { RegionEndpoint.APSoutheast1, "YOUR_PROD_AP_SOUTHEAST_1_CLIENT_ID" },
                        { RegionEndpoint.APSoutheast2, "YOUR_PROD_AP_SOUTHEAST_2_CLIENT_ID" },
                        { RegionEndpoint.USGovCloudWest1, "YOUR_PROD_US_GOV_WEST_1_CLIENT_ID" },
                        { RegionEndpoint.EUWest1, "YOUR_PROD_EU_WEST_1_CLIENT_ID" },
                        { RegionEndpoint.EUCentral1, "YOUR_PROD_EU_CENTRAL_1_CLIENT_ID" }
                    }
                )
            }
        };

        /// <summary>
        /// Looks up the current build type's entry and indexes its ClientIds by region. A region
        /// missing from the table, or a null region, throws inside the try and is logged, and the
        /// method returns null. A build type with no entry returns null without logging.
        /// </summary>
        public static string GetClientId(RegionEndpoint region)
        {
            try
            {
                if (clientEndPoints.TryGetValue(buildType, out WorkDocsEndpoint endPoint))
                    return endPoint.ClientIds[region];
            }
            catch (Exception e)
            {
                LOG.Error($"Exception:{e}Unable to find client ID\nRegion provided {region}\nBuild Type: {Constants.BUILD_TYPE}\n");
            }

            return null;
        }

        /// <summary>
        /// Fills the current build type's redirect template with the organization name; a null name
        /// formats as an empty string, and a build type with no entry gives null.
        /// </summary>
        public static string GetRedirectUrl(string organizationName)
        {
            try
            {
                if (clientEndPoints.TryGetValue(buildType, out WorkDocsEndpoint endPoint))
                    return string.Format(endPoint.RedirectUrls, organizationName);
            }
            catch (Exception e)
            {
                LOG.Error($"Exception:{e}Unable to find client ID\nOrganization name provided {organizationName}\nBuild Type: {Constants.BUILD_TYPE}\n");
            }

            return null;
        }

        /// <summary>
        /// Unlike the other two getters this never returns null. When the build type has no entry
        /// or formatting throws, it falls back to the PROD entry's LoginV2Urls value exactly as
        /// stored in the table.
        /// </summary>
        public static string GetLoginV2Url(string organizationName)
        {
            try
            {
                if (clientEndPoints.TryGetValue(buildType, out WorkDocsEndpoint endPoint))
                    return string.Format(endPoint.LoginV2Urls, organizationName);
            }
            catch (Exception e)
            {
                LOG.Error($"Exception:{e}Unable to find LoginV2Url\nOrganization name provided {organizationName}\nBuild Type: {Constants.BUILD_TYPE}\nReturning PROD url");
            }

            return clientEndPoints[BuildType.PROD].LoginV2Urls;
        }
    }
}
