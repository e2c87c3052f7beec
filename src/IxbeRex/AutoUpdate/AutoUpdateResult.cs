/*
 * Carries a chosen update from ParseAppcast through download and validation: download URL, version
 * string and expected signature, plus the installer path that AutoUpdateManager fills in.
 */
namespace IxbeRex.AutoUpdate
{
    public class AutoUpdateResult
    {
        public string DownloadUrl { get; set; }
        public string UpdateVersion { get; private set; }
        public string DsaSignature { get; private set; }
        /// <summary>
        /// Internal setter: assigned by AutoUpdateManager after parsing and read by the downloader
        /// and validator.
        /// </summary>
        public string DestinationPath { get; internal set; }

        public AutoUpdateResult(string downloadUrl, string updateVersion, string dsaSignature)
        {
            DownloadUrl = downloadUrl;
            UpdateVersion = updateVersion;
            DsaSignature = dsaSignature;
        }

        public override string ToString()
        {
            return "[UpdateVersion='" + UpdateVersion + "', DsaSignature='" + DsaSignature +
                    "', DownloadUrl='" + DownloadUrl + "']";
        }
    }
}
