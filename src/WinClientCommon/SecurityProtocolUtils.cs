using System.Net;

namespace WinClientCommon
{
    public static class SecurityProtocolUtils
    {
        /// <summary>
        /// Lets the process's HTTPS connections use TLS 1.2 beside the protocols that are already enabled.
        /// </summary>
        public static void AddTls12Support()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }
    }
}
