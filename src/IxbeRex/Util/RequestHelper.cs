/*
 * JSON-over-HTTP helpers built on HttpWebRequest, plus a wrapper for AWS SDK calls. BuildRequest
 * sets headers and timeouts, then writes any payload at once, so it must come last in setting up a
 * request. Call then fetches the response and deserializes it into R. For AWS response types the
 * request id is copied from a response header into ResponseMetadata.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Amazon.Runtime;
using log4net;
using Newtonsoft.Json;
using static Amazon.Runtime.AmazonWebServiceResponse;

namespace IxbeRex.Util
{
    public static class RequestHelper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(RequestHelper));

        /// <summary>
        /// Used only when reading responses. Payloads written by BuildRequest use JsonConvert's
        /// default settings.
        /// </summary>
        private static readonly JsonSerializerSettings SETTINGS = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        public static HttpWebRequest BuildRequest(Uri uri, string method, string userAgent, object payload = null, string accessToken = null, TimeSpan? connectTimeout = null, TimeSpan? readWriteTimeout = null)
        {
            var request = WebRequest.CreateHttp(uri);
            request.UserAgent = userAgent;
            request.Method = method;
            request.Accept = "application/json";

            if(connectTimeout != null) {
                // Both timeouts are converted to whole milliseconds, the unit HttpWebRequest
                // expects.
                request.Timeout = (int) connectTimeout.Value.TotalMilliseconds;
            }
            if(readWriteTimeout != null) {
                request.ReadWriteTimeout = (int) readWriteTimeout.Value.TotalMilliseconds;
            }

            // The bearer header is added only for a non-empty token.
            if (!string.IsNullOrEmpty(accessToken))
            {
                request.Headers.Add("Authentication", "Bearer " + accessToken);
            }

            if (payload != null)
            {
                var serializedPayload = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload));
                // Opening the request stream begins sending the request, so method, headers and
                // timeouts must already be set. The method must allow a body, as POST or PUT do.
                using (var requestStream = request.GetRequestStream())
                {
                    requestStream.Write(serializedPayload, 0, serializedPayload.Length);
                }
            }

            return request;
        }

        public static  R Call<R>(HttpWebRequest request)
        {
            return Call<R>(request, SETTINGS);
        }

        public static R Call<R>(HttpWebRequest request, JsonSerializerSettings settings)
        {
            using (var rawResponse = (HttpWebResponse) request.GetResponse())
            {
                // GetResponse throws WebException for error statuses, so this branch sees only
                // other non-error codes such as 202 or 204. Those are logged and then handled as
                // normal.
                if (HttpStatusCode.OK != rawResponse.StatusCode && HttpStatusCode.Created != rawResponse.StatusCode)
                {
                    LOG.Info("Unexpected HTTP Status code: " + rawResponse.StatusCode);
                }

                // ContentLength is -1 when the server sends no length header, so such responses
                // also return default(R), for example null for reference types.
                if (rawResponse.ContentLength <= 0)
                {
                    return default(R);
                }

                return deserialize<R>(rawResponse, settings);
            }
        }

        /// <summary>
        /// The request id reaches the consumer on success and on an AmazonServiceException, which
        /// is then rethrown unchanged. Other exceptions skip the consumer.
        /// </summary>
        public static RESP Call<REQ, RESP>(REQ request, Func<REQ, RESP> func, Action<string> requestIdConsumer)
            where REQ : AmazonWebServiceRequest
            where RESP : AmazonWebServiceResponse
        {
            try
            {
                var response = func(request);
                requestIdConsumer(response.ResponseMetadata.RequestId);
                return response;
            }
            catch (AmazonServiceException e)
            {
                requestIdConsumer(e.RequestId);
                throw;
            }
        }

        public static Stream OpenStream(HttpWebRequest request, TimeSpan timeout)
        {
            try
            {
                return Tasks.AwaitFlattenAggregateException(request.GetRequestStreamAsync(), timeout);
            }
            catch (TimeoutException)
            {
                // The timeout is reported in minutes, so 90 seconds reads as "1.5 minutes".
                throw new WebException("Opening request stream timed out after " + timeout.TotalMinutes + " minutes");
            }
        }

        private static R deserialize<R>(HttpWebResponse rawResponse, JsonSerializerSettings settings)
        {
            using (var stream = new StreamReader(stream: rawResponse.GetResponseStream(), encoding: Encoding.UTF8))
            {
                var payload = JsonConvert.DeserializeObject<R>(stream.ReadToEnd(), settings);

                // R has no constraint, so the cast goes through object. Metadata is replaced with
                // a fresh object that holds only the request id from the "x-amzn-RequestId"
                // header.
                if (payload is AmazonWebServiceResponse)
                {
                    ((AmazonWebServiceResponse)(object)payload).ResponseMetadata = new ResponseMetadata();
                    ((AmazonWebServiceResponse)(object) payload).ResponseMetadata.RequestId = rawResponse.Headers["x-amzn-RequestId"];
                }

                return payload;
            }
        }
    }
}
