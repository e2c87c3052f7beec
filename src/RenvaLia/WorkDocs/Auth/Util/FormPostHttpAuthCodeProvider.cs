using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using RenvaLia.Discovery;
using RenvaLia.StorageProvider.WorkDocs.Exceptions;
using RenvaLia.StorageProvider.WorkDocs.Util;
using IxbeRex.Util;

namespace RenvaLia.WorkDocs.Auth.Util
{
    /// <summary>
    ///     An <see cref="IHttpAuthCodeProvider" /> that uses form post
    /// </summary>
    public class FormPostHttpAuthCodeProvider : HttpAuthCodeProvider
    {
        private static readonly Regex AUTH_RESPONSE_PATTERN = new Regex("^//OK.*com.amazonaws.*?\",\"(\\S+?)\"");
        private static readonly TimeSpan TIMEOUT = TimeSpan.FromSeconds(60);
        private const string AUTH_FORM_URL_FORMAT = " https://{0}.awsapps.com/login/WarpDriveLogin/GalaxyInternalService";
        private readonly string username;
        private readonly string password;

        public FormPostHttpAuthCodeProvider(string username, string password)
        {
            this.username = username;
            this.password = password;
        }

        protected override HttpWebRequest Connect(OrganizationInfo orgInfo)
        {
            var clientId = orgInfo.ClientId;
            var orgName = orgInfo.OrganizationName;
            var redirectUrl = orgInfo.RedirectUrl;
            var authUrl = new Uri(string.Format(AUTH_FORM_URL_FORMAT, orgName));

            var authHttpRequest = (HttpWebRequest)WebRequest.Create(authUrl);

            var authPostData = "7|0|10|" + redirectUrl + "|" +
                               "E37EF40B59E728602ECF9817FB6214E0" + "|" +
                               "com.amazonaws.warpdrive.console.client.GalaxyInternalGWTService" + "|"
                               + "authenticateUser" + "|" +
                               "com.amazonaws.warpdrive.console.shared.LoginRequest_v4/3859384737" + "||" +
                               clientId + "|" + orgName + "|" + password + "|" + username + "|" + "1|" + "2|" + "3|" + "4|" + "1|" + "5|" + "5|" + "6|"
                               + "6|" + "7|" + "6|" + "0|" + "8|" + "9|" + "6|10|";

            var authPostArray = Encoding.UTF8.GetBytes(authPostData);
            authHttpRequest.Method = "POST";
            authHttpRequest.ContentLength = authPostArray.Length;
            authHttpRequest.ContentType = "text/x-gwt-rpc; charset=utf-8";
            authHttpRequest.Accept = "*.*";
            authHttpRequest.Headers.Add("X-GWT-Permutation", "8DADF4EE819A0F8289DB072B6C3AC9C6");
            authHttpRequest.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip, deflate");
            authHttpRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            authHttpRequest.ReadWriteTimeout = authHttpRequest.Timeout = (int)TIMEOUT.TotalMilliseconds;

            using (var authRequestStream = RequestHelper.OpenStream(authHttpRequest, TIMEOUT))
            {
                authRequestStream.Write(authPostArray, 0, authPostArray.Length);
            }

            return authHttpRequest;
        }

        protected override Optional<string> ParseAuthResponseString(string respData)
        {
            if (string.IsNullOrEmpty(respData))
            {
                throw new InvalidCredentialsException("Unable to authenticate using form post");
            }

            Match match;
            try
            {
                match = AUTH_RESPONSE_PATTERN.Match(respData);
            }
            catch (RegexMatchTimeoutException e)
            {
                LOG.Warn("WorkDocs.Auth - Unable to authenticate using form post", e);
                throw new InvalidCredentialsException("Unable to parse authentication code");
            }

            if (match.Success)
            {
                return Optional.of(match.Groups[1].Value);
            }
            else
            {
                throw new InvalidCredentialsException("Unable to parse authentication code");
            }
        }
    }
}
