using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace IxbeRex.Util
{
    /// <summary>
    /// Signs HTTP requests with the AWS Signature Version 4 scheme.
    /// </summary>
    public static class SigV4Signer
    {
        private const string ALGORITHM = "AWS4-HMAC-SHA256";

        /// <returns>the parameters as a query string, sorted by name and URL-encoded</returns>
        public static string GetParametersAsString(IDictionary<string, string> parameters)
        {
            return string.Join("&", parameters.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
        }

        /// <summary>
        /// Adds the X-Amz-Date header to <paramref name="headers"/> and signs the request.
        /// </summary>
        /// <param name="resourcePath">the path to sign; empty for the path of <paramref name="uri"/></param>
        /// <returns>the value of the Authorization header</returns>
        public static string SignRequest(Uri uri, string resourcePath, string httpMethod,
            IDictionary<string, string> queryParams, IDictionary<string, string> headers, string bodyHash,
            string service, string region, string accessKey, string secretKey)
        {
            DateTime now = DateTime.UtcNow;
            string dateTime = now.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
            string date = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            headers["X-Amz-Date"] = dateTime;

            SortedDictionary<string, string> signedHeaders = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                { "host", uri.Host }
            };
            foreach (KeyValuePair<string, string> header in headers)
            {
                signedHeaders[header.Key.ToLowerInvariant()] = header.Value.Trim();
            }
            string signedHeaderNames = string.Join(";", signedHeaders.Keys);
            string canonicalRequest = string.Join("\n", httpMethod,
                string.IsNullOrEmpty(resourcePath) ? uri.AbsolutePath : resourcePath,
                GetParametersAsString(queryParams),
                string.Concat(signedHeaders.Select(h => h.Key + ":" + h.Value + "\n")),
                signedHeaderNames, bodyHash);

            string scope = date + "/" + region + "/" + service + "/aws4_request";
            string stringToSign = string.Join("\n", ALGORITHM, dateTime, scope, Hex(Sha256(canonicalRequest)));

            byte[] key = Hmac(Encoding.UTF8.GetBytes("AWS4" + secretKey), date);
            key = Hmac(Hmac(Hmac(key, region), service), "aws4_request");
            return ALGORITHM + " Credential=" + accessKey + "/" + scope + ", SignedHeaders=" + signedHeaderNames +
                   ", Signature=" + Hex(Hmac(key, stringToSign));
        }

        private static byte[] Sha256(string data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(data));
            }
        }

        private static byte[] Hmac(byte[] key, string data)
        {
            using (HMACSHA256 hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
            }
        }

        private static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
