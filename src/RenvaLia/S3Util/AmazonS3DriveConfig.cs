/*
 * Builds an S3 client configuration whose user agent is prefixed with a product name and version,
 * written into the base class's private "_userAgent" field through reflection.
 */
using System;
using Amazon.S3;
using IxbeRex;
using IxbeRex.Util;

namespace RenvaLia.S3Util
{
    /// <summary>
    /// This class is the AmazonS3Config used by Drive to make calls to S3.
    /// </summary>
    public class AmazonS3DriveConfig : AmazonS3Config
    {
        public AmazonS3DriveConfig() : this(Constants.VERSION)
        {
        }

        internal AmazonS3DriveConfig(Version version)
        {
            // The reflection step runs inside RunSafely under a label, rather than directly in the
            // constructor.
            Functions.RunSafely(() => SetUserAgentByReflection(version), Optional.Of<string>("AmazonS3DriveConfig.SetUserAgentByReflection"), true);
        }

        private void SetUserAgentByReflection(Version version)
        {
            var baseUserAgent = UserAgent;
            // For version 1.2.3 and base agent X, this yields "DranoRel/1.2.3 X".
            var customUserAgent = string.Format("{0}/{1} {2}", "DranoRel", version, baseUserAgent);
            var userAgentField = GetType().BaseType.GetField("_userAgent",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            userAgentField.SetValue(this, customUserAgent);
        }
    }
}
