// Part of the Amazon WorkDocs replacement and stand-in for its sign-in (token) service (see README, stubs/):
// an HTTP server on 127.0.0.1 that serves the upload and download URLs the replacement hands out (content in
// the store folder), hands out locally made tokens for any authorization code, the code naming the user, and
// answers the log upload's call with a log collector's folder and credentials.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Amazon.WorkDocs
{
    public static class ServiceStandIn
    {
        public const string AUTHENTICATION_PATH = "/gb/api/v1/authentication/";
        public const string LOG_UPLOAD_PATH = "/gb/api/v1/logupload";
        private const string LOG_COLLECTOR = "workdocs-log-collector";
        private static readonly TimeSpan ACCESS_TOKEN_LIFETIME = TimeSpan.FromHours(1);
        private static readonly object LOCK = new object();
        private static string url;

        /// <returns>the server's base URL, such as http://127.0.0.1:PORT</returns>
        public static string EnsureStarted()
        {
            lock (LOCK)
            {
                if (url == null)
                {
                    TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                    probe.Start();
                    int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                    probe.Stop();
                    HttpListener listener = new HttpListener();
                    listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                    listener.Start();
                    listener.BeginGetContext(OnContext, listener);
                    url = "http://127.0.0.1:" + port;
                }
                return url;
            }
        }

        internal static string ContentUrl(string bucketName, string key)
        {
            return EnsureStarted() + "/content/" + bucketName + "/" + key;
        }

        private static void OnContext(IAsyncResult result)
        {
            HttpListener listener = (HttpListener)result.AsyncState;
            HttpListenerContext context = listener.EndGetContext(result);
            listener.BeginGetContext(OnContext, listener);
            try
            {
                Serve(context.Request, context.Response);
            }
            catch (Exception e)
            {
                Reply(context.Response, HttpStatusCode.InternalServerError, e.Message);
            }
        }

        private static void Serve(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath;
            response.Headers["x-amz-request-id"] = Guid.NewGuid().ToString("N");
            response.Headers["x-amz-id-2"] = Guid.NewGuid().ToString("N");
            if (path.StartsWith("/content/"))
            {
                string[] parts = path.Substring("/content/".Length).Split(new[] { '/' }, 2);
                string file = StubStore.S3ObjectPath(parts[0], parts[1]);
                if (request.HttpMethod == "PUT")
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    using (FileStream output = File.Create(file))
                    {
                        request.InputStream.CopyTo(output);
                    }
                    Reply(response, HttpStatusCode.OK, "");
                }
                else if (File.Exists(file))
                {
                    response.ContentLength64 = new FileInfo(file).Length;
                    using (FileStream input = File.OpenRead(file))
                    {
                        input.CopyTo(response.OutputStream);
                    }
                    response.Close();
                }
                else
                {
                    Reply(response, HttpStatusCode.NotFound, "<Error><Code>NoSuchKey</Code><RequestId>" +
                        response.Headers["x-amz-request-id"] + "</RequestId><HostId>" + response.Headers["x-amz-id-2"] +
                        "</HostId></Error>");
                }
                return;
            }
            if (request.HttpMethod == "POST" && path == LOG_UPLOAD_PATH)
            {
                string caller = (request.Headers["Authentication"] ?? "").Replace("Bearer ", "");
                object logUpload = WorkDocsData.Update(data => LogUpload(data, caller));
                Reply(response, logUpload == null ? HttpStatusCode.Unauthorized : HttpStatusCode.OK,
                    logUpload == null ? "{\"Message\":\"Invalid access token\"}" : JsonConvert.SerializeObject(logUpload));
                return;
            }
            if (request.HttpMethod == "POST" && path.StartsWith(AUTHENTICATION_PATH))
            {
                JObject body;
                using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = JObject.Parse(reader.ReadToEnd() is string text && text.Length > 0 ? text : "{}");
                }
                string bearer = (request.Headers["Authentication"] ?? "").Replace("Bearer ", "");
                object answer = WorkDocsData.Update(data => Authenticate(data, path.Substring(AUTHENTICATION_PATH.Length), body, bearer));
                if (answer == null)
                {
                    Reply(response, HttpStatusCode.Unauthorized, "{\"Message\":\"Invalid refresh token\"}");
                }
                else
                {
                    Reply(response, HttpStatusCode.OK, JsonConvert.SerializeObject(answer));
                }
                return;
            }
            Reply(response, HttpStatusCode.NotFound, "");
        }

        /// <summary>
        /// The folder that collects the signed-in user's logs (the root of the log collector's own user) and
        /// credentials of the log collector to upload them with.
        /// </summary>
        private static object LogUpload(WorkDocsData data, string accessToken)
        {
            if (!data.Sessions.TryGetValue(accessToken, out SessionRecord session) || session.Expires < DateTime.UtcNow)
            {
                return null;
            }
            UserRecord collector = data.SignIn(LOG_COLLECTOR);
            return new
            {
                ParentFolderId = collector.RootFolderId,
                Credentials = new
                {
                    AccessKeyId = data.NewSession(collector.Id, ACCESS_TOKEN_LIFETIME), SecretKey = WorkDocsData.NewId(),
                    SessionToken = WorkDocsData.NewId()
                }
            };
        }

        private static object Authenticate(WorkDocsData data, string operation, JObject body, string bearer)
        {
            switch (operation)
            {
                case "token":
                    UserRecord user = data.SignIn((string)body["Code"]);
                    string refreshToken = WorkDocsData.NewId();
                    data.RefreshTokens[refreshToken] = user.Id;
                    return new
                    {
                        AccessToken = data.NewSession(user.Id, ACCESS_TOKEN_LIFETIME), RefreshToken = refreshToken,
                        ExpirationDateTime = DateTime.UtcNow + ACCESS_TOKEN_LIFETIME,
                        User = new { Id = user.Id, Name = user.Username }
                    };
                case "refresh":
                    string token = (string)body["RefreshToken"];
                    if (token == null || !data.RefreshTokens.TryGetValue(token, out string userId))
                    {
                        return null;
                    }
                    return new
                    {
                        AccessToken = data.NewSession(userId, ACCESS_TOKEN_LIFETIME), RefreshToken = token,
                        ExpirationDateTime = DateTime.UtcNow + ACCESS_TOKEN_LIFETIME
                    };
                case "revoke":
                    return data.Sessions.Remove(bearer) ? new { } : null;
                default:
                    return null;
            }
        }

        private static void Reply(HttpListenerResponse response, HttpStatusCode status, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = (int)status;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
