/*
 * Fluent extensions that add default headers to an HttpClient. Each returns the same client so
 * calls can be chained. Because the headers go on DefaultRequestHeaders, every later request
 * through that client carries them.
 */
using System;
using System.Net.Http;
using static IxbeRex.Constants;

namespace IxbeRex.Util
{
    public static class HttpHelper
    {
        public static HttpClient ConfigureUserAgent(this HttpClient httpClient)
        {
            var productInfoHeaderValue =
                new global::System.Net.Http.Headers.ProductInfoHeaderValue(new global::System.Net.Http.Headers.ProductHeaderValue("DranoRel", VERSION.ToString()));
            httpClient.DefaultRequestHeaders.UserAgent.Add(productInfoHeaderValue);
            return httpClient;
        }

        public static HttpClient ConfigureAmazonSecurityHeader(this HttpClient httpClient, string securityKey)
        {
            // DefaultRequestHeaders.Add appends, so calling this twice sends two token values.
            httpClient.DefaultRequestHeaders.Add("x-amz-security-token", securityKey);
            return httpClient;
        }

        public static HttpClient ConfigureAmazonDateHeader(this HttpClient httpClient)
        {
            // The timestamp is fixed when this is called, in compact UTC form with no separators.
            // Requests sent later reuse that time.
            httpClient.DefaultRequestHeaders.Add("X-Amz-Date", DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", global::System.Globalization.CultureInfo.InvariantCulture));
            return httpClient;
        }
    }
}
