/*
 * Fetches the temp-files configuration as JSON over HTTP and deserializes it into a
 * TempFilesConfig. The public constructor creates its own HttpClient, and the internal one accepts
 * an injected client. Either way, the client's Timeout is set to the same span that is later
 * passed to Tasks.Await. Before each request the availability tracker is consulted, and if it
 * reports unavailable, NoServerConnectionException is thrown and no request is made. Dispose
 * disposes the HttpClient, including an injected one.
 */
using RenvaLia.Util;
using RenvaLia.Util.Net;
using IxbeRex.Util;
using Newtonsoft.Json;
using System;
using System.Net.Http;

namespace RenvaLia.TempFiles.Config
{
    public class HttpTempFilesConfigFetcher : ITempFilesConfigFetcher
    {
        private readonly string endpointUrl;
        private readonly HttpClient httpClient;
        private readonly TimeSpan requestTimeout;
        private readonly IAvailabilityTracker networkAvailabilityTracker;

        public HttpTempFilesConfigFetcher(string endpointUrl, int requestTimeoutInSeconds,
            IAvailabilityTracker networkAvailabilityTracker)
             : this(endpointUrl, new HttpClient(), requestTimeoutInSeconds, networkAvailabilityTracker)
        {
        }

        internal HttpTempFilesConfigFetcher(string endpointUrl, HttpClient httpClient, int requestTimeoutInSeconds,
            IAvailabilityTracker networkAvailabilityTracker)
        {
            this.requestTimeout = TimeSpan.FromSeconds(requestTimeoutInSeconds);

            this.endpointUrl = endpointUrl;

            // Only the injected client is null-checked. endpointUrl and the tracker are stored
            // unchecked, so a null tracker fails only at the first fetch.
            this.httpClient = Objects.RequireNonNull(httpClient);
            this.httpClient.Timeout = requestTimeout;

            this.networkAvailabilityTracker = networkAvailabilityTracker;
        }

        public TempFilesConfig FetchTempFilesConfig()
        {
            if (!networkAvailabilityTracker.IsAvailable())
            {
                throw new NoServerConnectionException();
            }

            var result = Tasks.Await(httpClient.GetStringAsync(endpointUrl), requestTimeout);
            return JsonConvert.DeserializeObject<TempFilesConfig>(result);
        }

        public void Dispose()
        {
            httpClient.Dispose();
        }
    }
}
