using System.IO;
using System.Net;
using RenvaLia.Discovery;
using RenvaLia.StorageProvider.WorkDocs.Auth;
using IxbeRex.Util;
using log4net;

namespace RenvaLia.WorkDocs.Auth.Util
{
    /// <summary>
    /// An <see cref="IAuthCodeProvider"/> that signs in with one HTTP request and reads the code from its answer.
    /// </summary>
    public abstract class HttpAuthCodeProvider : IAuthCodeProvider
    {
        protected static readonly ILog LOG = LogManager.GetLogger(typeof(HttpAuthCodeProvider));

        /// <returns>the sign-in request, sent</returns>
        protected abstract HttpWebRequest Connect(OrganizationInfo orgInfo);

        protected abstract Optional<string> ParseAuthResponseString(string respData);

        public bool IsSsoProvider()
        {
            return false;
        }

        public Optional<string> AcquireAuthToken(OrganizationInfo info)
        {
            using (WebResponse response = Connect(info).GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return ParseAuthResponseString(reader.ReadToEnd());
            }
        }

        public void Dismiss()
        {
        }
    }
}
